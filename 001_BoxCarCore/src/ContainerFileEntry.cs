namespace BoxCar.Core;

/// <summary>One entry in a container's filesystem listing.</summary>
public sealed record ContainerFileEntry(
    string Name,
    ContainerFileKind Kind,
    long SizeBytes,
    string Permissions,
    string Modified,
    string? LinkTarget = null)
{
    /// <summary>
    /// Symlinks are never directories here, even when they point at one, since only the Directory
    /// kind counts.
    /// </summary>
    public bool IsDirectory => Kind == ContainerFileKind.Directory;
}
