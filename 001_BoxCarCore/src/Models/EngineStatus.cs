namespace BoxCar.Core.Models;

/// <summary>
/// Lifecycle state of an engine host.
/// </summary>
public enum EngineStatus
{
    /// <summary>
    /// No explicit values, so the numbers follow declaration order and reordering members changes
    /// them; the default is NotInstalled.
    /// </summary>
    NotInstalled,
    Stopped,
    Starting,
    Running,
    Degraded,
    Error,

    /// <summary>No status has been established yet; the supervisor starts such an engine.</summary>
    Unknown,

    /// <summary>The host still serves its endpoint, but the engine behind it has stopped; the next client starts it again.</summary>
    Idle
}
