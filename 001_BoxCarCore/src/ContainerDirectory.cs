namespace BoxCar.Core;

/// <summary>A directory's contents, or the reason they could not be read.</summary>
public sealed record ContainerDirectory(
    string Path,
    IReadOnlyList<ContainerFileEntry> Entries,
    string? Error = null)
{
    /// <summary>
    /// When true, Entries is empty; an empty list with no error is a readable empty directory.
    /// </summary>
    public bool HasError => Error is not null;
}
