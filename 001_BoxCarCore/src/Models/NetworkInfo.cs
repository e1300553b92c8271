namespace BoxCar.Core.Models;

/// <summary>
/// Snapshot of a Docker network.
/// </summary>
public sealed record NetworkInfo
{
    /// <summary>Full network ID.</summary>
    public required string Id { get; init; }

    /// <summary>Network name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Network driver (e.g. <c>bridge</c>, <c>host</c>, <c>overlay</c>, <c>macvlan</c>).
    /// Defaults to <c>bridge</c>.
    /// </summary>
    public string Driver { get; init; } = "bridge";

    /// <summary>
    /// Scope: <c>local</c> or <c>swarm</c>. Defaults to <c>local</c>.
    /// </summary>
    public string Scope { get; init; } = "local";

    /// <summary>Network creation timestamp (UTC).</summary>
    public DateTimeOffset Created { get; init; }

    /// <summary>
    /// <c>true</c> for the three Docker built-in networks
    /// (<c>bridge</c>, <c>host</c>, <c>none</c>).
    /// </summary>
    public bool IsBuiltIn =>
        Name is "bridge" or "host" or "none";
}
