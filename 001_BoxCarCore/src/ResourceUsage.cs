using BoxCar.Core.Models;

namespace BoxCar.Core;

/// <summary>
/// What a volume/image/network detail pane shows: the containers that use it. Computed from the
/// containers already on screen rather than asked of the engine.
/// </summary>
public static class ResourceUsage
{
    /// <summary>Containers (any state) that mount <paramref name="volumeName"/>. Sorted.</summary>
    public static IReadOnlyList<string> ContainersUsingVolume(string volumeName, IReadOnlyList<ContainerInfo> containers)
        => containers.Where(c => c.Volumes.Contains(volumeName, StringComparer.Ordinal))
            .Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();

    /// <summary>Containers (any state) running from <paramref name="image"/>. A container refers to
    /// its image by tag, by short id, or by full id, so all three are checked. Sorted.</summary>
    public static IReadOnlyList<string> ContainersUsingImage(ImageInfo image, IReadOnlyList<ContainerInfo> containers)
    {
        // The tags, full id and short id all go into one set, so a single lookup per container
        // matches any of the three ways it names its image.
        var names = new HashSet<string>(image.RepoTags, StringComparer.Ordinal) { image.Id, image.ShortId };
        // Names match with ordinal case; a differently cased tag is not treated as the same image.
        return containers.Where(c => names.Contains(c.Image))
            .Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    /// <summary>Containers (any state) attached to <paramref name="networkName"/>. Sorted.</summary>
    public static IReadOnlyList<string> ContainersOnNetwork(string networkName, IReadOnlyList<ContainerInfo> containers)
        => containers.Where(c => c.Networks.Contains(networkName, StringComparer.Ordinal))
            .Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();

    /// <summary>The one-line summary a detail header shows: one or two names in full, otherwise the
    /// first name plus the count of the rest. Empty when there are none.</summary>
    public static string Describe(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        2 => names[0] + " and " + names[1],
        _ => $"{names[0]} and {names.Count - 1} others",
    };
}
