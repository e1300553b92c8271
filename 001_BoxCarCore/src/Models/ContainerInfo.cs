namespace BoxCar.Core.Models;

/// <summary>
/// Snapshot of a Docker container's state.
/// Use <see cref="Labels"/> to inspect Compose project/service metadata. Immutable record.
/// </summary>
public sealed record ContainerInfo
{
    /// <summary>Full container ID (64-char hex).</summary>
    public required string Id { get; init; }

    /// <summary>Container name (without leading slash).</summary>
    public required string Name { get; init; }

    /// <summary>Image reference the container was created from (e.g. <c>nginx:latest</c>).</summary>
    public required string Image { get; init; }

    /// <summary>Current container state.</summary>
    public ContainerState State { get; init; } = ContainerState.Unknown;

    /// <summary>Raw status string from Docker (e.g. "Up 3 hours", "Exited (0) 1 min ago").</summary>
    public string Status { get; init; } = "";

    /// <summary>Container creation timestamp (UTC).</summary>
    public DateTimeOffset Created { get; init; }

    /// <summary>Port mappings of the container.</summary>
    public IReadOnlyList<PortMapping> Ports { get; init; } = [];

    /// <summary>
    /// Label dictionary of the container.
    /// Holds Compose metadata when present (use <see cref="ComposeProject"/>
    /// and <see cref="ComposeService"/> for typed access).
    /// </summary>
    public IReadOnlyDictionary<string, string> Labels { get; init; } = new Dictionary<string, string>();

    /// <summary>Names of the named volumes mounted in the container (bare names, as volumes are listed).</summary>
    public IReadOnlyList<string> Volumes { get; init; } = [];

    /// <summary>Docker network names this container is attached to.</summary>
    public IReadOnlyList<string> Networks { get; init; } = [];

    /// <summary>
    /// Project name from <c>com.docker.compose.project</c> label, or
    /// <c>null</c> if this container is not part of a Compose project.
    /// </summary>
    public string? ComposeProject =>
        Labels.TryGetValue("com.docker.compose.project", out var proj) ? proj : null;

    /// <summary>
    /// Service name from <c>com.docker.compose.service</c> label, or
    /// <c>null</c> if this container is not part of a Compose service.
    /// </summary>
    public string? ComposeService =>
        Labels.TryGetValue("com.docker.compose.service", out var svc) ? svc : null;

    /// <summary>
    /// Compose working directory from <c>com.docker.compose.project.working_dir</c>
    /// label, or <c>null</c>.
    /// </summary>
    public string? ComposeWorkingDir =>
        Labels.TryGetValue("com.docker.compose.project.working_dir", out var dir) ? dir : null;

    /// <summary>
    /// Comma-separated list of compose config file paths from
    /// <c>com.docker.compose.project.config_files</c> label, or empty.
    /// </summary>
    public IReadOnlyList<string> ComposeConfigFiles =>
        Labels.TryGetValue("com.docker.compose.project.config_files", out var files) && files.Length > 0
            ? files.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [];

    /// <summary>
    /// Short 12-character container ID.
    /// </summary>
    public string ShortId =>
        Id.Length > 12 ? Id[..12] : Id;

    /// <summary>
    /// <c>true</c> when the container is running, paused, or restarting.
    /// </summary>
    public bool IsRunning =>
        State is ContainerState.Running or ContainerState.Paused or ContainerState.Restarting;
}
