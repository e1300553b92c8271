using BoxCar.Core.Models;

namespace BoxCar.Core;

/// <summary>One thing a prune will remove, shown to the user before they confirm.</summary>
public sealed record PruneCandidate(string Name, long Size, string Detail);

/// <summary>What a <c>docker image/volume/network prune</c> would remove, computed from what is on
/// screen — no engine round trip, so the confirmation is instant.</summary>
public static class PrunePreview
{
    /// <summary>The candidates for <paramref name="kind"/>: images largest first, volumes and
    /// networks by name.</summary>
    public static IReadOnlyList<PruneCandidate> For(
        PruneKind kind,
        IReadOnlyList<ContainerInfo> containers,
        IReadOnlyList<ImageInfo> images,
        IReadOnlyList<VolumeInfo> volumes,
        IReadOnlyList<NetworkInfo> networks) => kind switch
        {
            PruneKind.Images => DanglingImages(containers, images),
            PruneKind.Volumes => UnmountedVolumes(containers, volumes),
            _ => UnattachedNetworks(containers, networks),
        };

    /// <summary>Untagged images no container uses. Tagged images are never dangling, and an image
    /// a container still runs from is never one.</summary>
    private static IReadOnlyList<PruneCandidate> DanglingImages(
        IReadOnlyList<ContainerInfo> containers, IReadOnlyList<ImageInfo> images)
    {
        // Containers name their image by tag, short id or full id, so the set holds whatever form
        // each container reports.
        var inUse = containers.Select(c => c.Image).ToHashSet(StringComparer.Ordinal);

        // An image counts as in use when either its full id or its short id matches, since a
        // container may record either form.
        return images
            .Where(i => IsUntagged(i) && !inUse.Contains(i.Id) && !inUse.Contains(i.ShortId))
            .OrderByDescending(i => i.Size)
            .Select(i => new PruneCandidate(i.ShortId, i.Size, "Untagged, nothing runs from it"))
            .ToList();
    }

    /// <summary>
    /// An image whose only tags are placeholders or blanks counts as untagged, the same as one with
    /// no tags at all.
    /// </summary>
    private static bool IsUntagged(ImageInfo image)
        => image.RepoTags.Count == 0 || image.RepoTags.All(t => t is "<none>:<none>" or "");

    /// <summary>Volumes no container mounts.</summary>
    private static IReadOnlyList<PruneCandidate> UnmountedVolumes(
        IReadOnlyList<ContainerInfo> containers, IReadOnlyList<VolumeInfo> volumes)
    {
        // The set holds mount names from every container whatever its state, so a stopped
        // container still keeps its volume off the list.
        var mounted = containers.SelectMany(c => c.Volumes).ToHashSet(StringComparer.Ordinal);

        // Volume size is not known here, so every volume candidate reports 0.
        return volumes
            .Where(v => !mounted.Contains(v.Name))
            .OrderBy(v => v.Name, StringComparer.Ordinal)
            .Select(v => new PruneCandidate(v.Name, 0, "No container mounts it"))
            .ToList();
    }

    /// <summary>Networks nothing is attached to. The built-in networks are never candidates.</summary>
    private static IReadOnlyList<PruneCandidate> UnattachedNetworks(
        IReadOnlyList<ContainerInfo> containers, IReadOnlyList<NetworkInfo> networks)
    {
        // Attachments from every container count, so any attached network, stopped container or
        // not, is kept.
        var attached = containers.SelectMany(c => c.Networks).ToHashSet(StringComparer.Ordinal);

        // Built-in networks are filtered out before the attachment check, so they never appear
        // even when nothing uses them.
        return networks
            .Where(n => !n.IsBuiltIn && !attached.Contains(n.Name))
            .OrderBy(n => n.Name, StringComparer.Ordinal)
            .Select(n => new PruneCandidate(n.Name, 0, $"{n.Driver}, nothing attached"))
            .ToList();
    }
}
