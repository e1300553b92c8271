using BoxCar.Core.Models;

namespace BoxCar.Core;

/// <summary>
/// Containers belonging to one compose project, or the standalone ones under an empty key.
/// </summary>
public sealed record ContainerGroup(
    string Key,
    IReadOnlyList<ContainerInfo> Containers)
{
    /// <summary>
    /// The empty key is the standalone bucket and is shown under a fixed name.
    /// </summary>
    public string Name => Key.Length > 0 ? Key : "Standalone";

    public bool IsComposeProject => Key.Length > 0;

    public int Total => Containers.Count;

    /// <summary>
    /// Counted on each read, not cached; Summary shows, for example, "2/3 running".
    /// </summary>
    public int Running => Containers.Count(c => c.IsRunning);

    public string Summary => $"{Running}/{Total} running";

    /// <summary>
    /// How the stack as a whole reads — not the first container's tone, because one
    /// unhealthy service is the thing a glance at the sidebar has to catch.
    /// </summary>
    public HealthTone Tone => ContainerHealth.Tone(Containers);
}
