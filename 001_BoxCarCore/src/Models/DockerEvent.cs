namespace BoxCar.Core.Models;

/// <summary>
/// A Docker event from the engine's event stream.
/// Only a subset of fields are captured — the full docker event payload
/// can include arbitrary extra attributes; we extract the fields BoxCar uses.
/// </summary>
/// <param name="Type">Event type (e.g. <c>container</c>, <c>image</c>, <c>network</c>, <c>volume</c>).</param>
/// <param name="Action">What happened (e.g. <c>start</c>, <c>stop</c>, <c>die</c>, <c>create</c>).</param>
/// <param name="ActorId">Full ID of the object the event is about (container/image/etc.).</param>
/// <param name="Attributes">Extra attributes attached to the event (exit code, compose labels, etc.).</param>
/// <param name="Time">When the event happened (UTC).</param>
public sealed record DockerEvent(
    string Type,
    string Action,
    string ActorId,
    IReadOnlyDictionary<string, string> Attributes,
    DateTimeOffset Time);
