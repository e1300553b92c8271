using BoxCar.Core.Models;

namespace BoxCar.Web;

/// <summary>
/// JSON shape of an image row for the API.
/// </summary>
public sealed record ImageDto(
    string Id,
    string ShortId,
    string Name,
    IReadOnlyList<string> Tags,
    long Size,
    DateTimeOffset Created,
    IReadOnlyList<string> UsedBy);
