namespace BoxCar.Core.Models;

/// <summary>Lifecycle state of an individual container.</summary>
public enum ContainerState
{
    /// <summary>
    /// Explicit values keep the order stable; Unknown is last, so the default is Created.
    /// </summary>
    Created = 0,
    Running = 1,
    Paused = 2,
    Restarting = 3,
    Exited = 4,
    Removing = 5,
    Dead = 6,
    Unknown = 7,
}
