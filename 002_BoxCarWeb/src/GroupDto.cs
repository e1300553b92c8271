using BoxCar.Core;
using BoxCar.Core.Models;

namespace BoxCar.Web;

/// <summary>
/// JSON shape of a sidebar group (a Compose project, or a bucket of
/// containers outside one) with its member containers.
/// </summary>
public sealed record GroupDto(
    string Key,
    string Name,
    bool IsComposeProject,
    string? WorkingDir,
    int Running,
    int Total,
    string Tone,
    IReadOnlyList<ContainerDto> Containers)
{
    /// <summary>
    /// WorkingDir comes from the first member container that has a Compose working directory, so it
    /// is null when none do. Tone is sent as its enum name, not a number.
    /// </summary>
    public static GroupDto From(ContainerGroup g) => new(
        g.Key,
        g.Name,
        g.IsComposeProject,
        g.Containers.Select(c => c.ComposeWorkingDir).FirstOrDefault(d => d != null),
        g.Running,
        g.Total,
        g.Tone.ToString(),
        [.. g.Containers.Select(ContainerDto.From)]);
}
