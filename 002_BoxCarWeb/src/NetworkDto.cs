using BoxCar.Core.Models;

namespace BoxCar.Web;

/// <summary>
/// JSON shape of a network row for the API.
/// </summary>
public sealed record NetworkDto(
    string Id,
    string Name,
    string? Driver,
    string? Scope,
    bool IsBuiltIn,
    IReadOnlyList<string> UsedBy);
