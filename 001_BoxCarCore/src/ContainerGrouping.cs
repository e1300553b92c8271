using BoxCar.Core.Models;

namespace BoxCar.Core;

// Stateless grouping for the dashboard's container list: standalone first,
// then Compose projects alphabetically with services sorted inside. A pure seam.
public static class ContainerGrouping
{
    /// <summary>
    /// Null and empty ComposeProject share the "" key, so both land in one standalone group, which
    /// sorts first because its order key is 0.
    /// </summary>
    public static IReadOnlyList<ContainerGroup> Build(IEnumerable<ContainerInfo> containers) =>
    [
        ..containers
            .GroupBy(c => c.ComposeProject ?? "")
            .OrderBy(g => g.Key == "" ? 0 : 1)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var key = g.Key;

                return new ContainerGroup(
                    key,
                    [..g.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)]);
            }),
    ];
}
