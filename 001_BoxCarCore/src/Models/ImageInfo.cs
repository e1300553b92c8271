namespace BoxCar.Core.Models;

/// <summary>
/// Snapshot of a Docker image.
/// </summary>
public sealed record ImageInfo
{
    /// <summary>Full image ID (sha256, typically never shown in the UI).</summary>
    public required string Id { get; init; }

    /// <summary>
    /// Repository:tag list (e.g. <c>["nginx:latest", "nginx:1.25-alpine"]</c>).
    /// Empty means untagged.
    /// </summary>
    public IReadOnlyList<string> RepoTags { get; init; } = [];

    /// <summary>Image creation timestamp (UTC).</summary>
    public DateTimeOffset Created { get; init; }

    /// <summary>Image size in bytes.</summary>
    public long Size { get; init; }

    /// <summary>
    /// Number of containers currently using this image.
    /// </summary>
    public long Containers { get; init; }

    /// <summary>
    /// First repo tag for UI display when it is not the <c>&lt;none&gt;:&lt;none&gt;</c> placeholder.
    /// Falls back to <see cref="ShortId"/> otherwise.
    /// </summary>
    public string DisplayName =>
        RepoTags.Count > 0 && RepoTags[0] != "<none>:<none>"
            ? RepoTags[0]
            : ShortId;

    /// <summary>
    /// Short 12-character image ID (strips the <c>sha256:</c> prefix if present).
    /// </summary>
    public string ShortId
    {
        get
        {
            // Drops the 7-character "sha256:" prefix so the short form starts at the hex digest;
            // an ID without the prefix is used as is. Example: "sha256:" plus 64 hex characters
            // yields those 64 characters.
            var raw = Id.StartsWith("sha256:") ? Id[7..] : Id;
            // IDs of 12 characters or fewer are returned whole, so this never throws on a short or
            // empty ID.
            return raw.Length > 12 ? raw[..12] : raw;
        }
    }
}
