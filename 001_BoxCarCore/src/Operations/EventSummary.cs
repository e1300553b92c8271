using System;

namespace BoxCar.Core.Operations;

/// <summary>
/// One reduced event from <c>docker events</c>: when it happened, what object it was
/// about, and what happened to it — e.g. a container <c>die</c> with its exit code.
/// </summary>
public sealed record EventSummary(
    DateTimeOffset Time,
    string Type,
    string Action,
    string? Name,
    string? ExitCode);
