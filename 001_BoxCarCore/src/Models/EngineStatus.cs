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
    Error
}
