namespace BoxCar.Core.Models;

/// <summary>
/// Snapshot of a Docker volume.
/// </summary>
public sealed record VolumeInfo
{
    /// <summary>Volume name (unique per host; may be a hash for anonymous volumes).</summary>
    public required string Name { get; init; }

    /// <summary>Volume driver (e.g. <c>local</c>).</summary>
    public string Driver { get; init; } = "local";

    /// <summary>
    /// Host filesystem path where the volume is mounted.
    /// Empty when not yet populated.
    /// </summary>
    public string Mountpoint { get; init; } = "";

    /// <summary>Volume creation timestamp (UTC), or <c>null</c> when unknown.</summary>
    public DateTimeOffset? Created { get; init; }
}
