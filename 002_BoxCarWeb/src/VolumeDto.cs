using BoxCar.Core.Models;

namespace BoxCar.Web;

/// <summary>
/// JSON shape of a volume row for the API.
/// </summary>
public sealed record VolumeDto(
    string Name,
    string? Driver,
    string? Mountpoint,
    DateTimeOffset? Created,
    IReadOnlyList<string> UsedBy);
