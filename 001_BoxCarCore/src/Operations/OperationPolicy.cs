using System;
using System.Collections.Generic;
using BoxCar.Core.Models;

namespace BoxCar.Core.Operations;

/// <summary>
/// What happened when a command ran <i>inside</i> a container — the exec counterpart to
/// <see cref="ComposeOutcome"/>, so a host can treat every
/// bounded, policy-checked operation through one seam.
/// </summary>
/// <param name="Container">The container, in whatever form the caller named it.</param>
/// <param name="Command">The command, exactly as it ran — <i>never</i> with the values spliced in.</param>
/// <param name="ExitCode">The command's exit status, or null when it did not exit in time.</param>
/// <param name="TimedOut">True when the command did not exit within its deadline.</param>
/// <param name="Truncated">True when the output was larger than the most we will keep.</param>
/// <param name="Output">The output, combining stdout and stderr as a terminal would.</param>
public sealed record ExecOutcome(
    string Container,
    IReadOnlyList<string> Command,
    int? ExitCode,
    bool TimedOut,
    bool Truncated,
    string Output);

/// <summary>
/// What happened when we acted on a compose stack.
/// Everything needed to put the outcome on disk and in a banner is carried here so callers
/// do not reach back into <see cref="ComposeAction"/> and <see cref="ComposeProject"/>.
/// </summary>
/// <param name="Project">The project name.</param>
/// <param name="Action">The verb that was run.</param>
/// <param name="WorkingDir">The directory <c>docker compose</c> ran in.</param>
/// <param name="Services">The services a detected ordering gave up on, in the order given.</param>
/// <param name="Argv">The command as it ran. <b>Never</b> the environment values spliced in.</param>
/// <param name="ExitCode">
/// The command's exit status, or <c>null</c> when it did not exit in time and had to be killed.
/// </param>
/// <param name="TimedOut">True when the command did not exit within its deadline.</param>
/// <param name="Truncated">True when the output was larger than the most we will keep in memory.</param>
/// <param name="Note">A line for the banner, or null when the outcome speaks for itself.</param>
/// <param name="Output">The command's output, combining stdout and stderr as a terminal would.</param>
public sealed record ComposeOutcome(
    string Project,
    string Action,
    string? WorkingDir,
    IReadOnlyList<string> Services,
    IReadOnlyList<string> Argv,
    int? ExitCode,
    bool TimedOut,
    bool Truncated,
    string? Note,
    string Output);
