/*
 * Turns the core's container and engine models into flat records for the web API;
 * ContainerDto.From does the per-container mapping.
 */
using BoxCar.Core;
using BoxCar.Core.Models;

namespace BoxCar.Web;

public sealed record EngineDto(string Endpoint, string Kind, bool Mock, bool Reachable, string? Version);

public sealed record PortDto(string Display, int? PublicPort, string Protocol);

public sealed record ContainerDto(
    string Id,
    string ShortId,
    string Name,
    string Image,
    string State,
    string Status,
    string Tone,
    bool IsRunning,
    string? Service,
    DateTimeOffset Created,
    IReadOnlyList<PortDto> Ports)
{
    /// <summary>
    /// Strips leading slashes from the name, so "/web" becomes "web", writes state and health tone
    /// as strings, and copies each port, leaving PublicPort null when the source has none.
    /// </summary>
    public static ContainerDto From(ContainerInfo c) => new(
        Id: c.Id,
        ShortId: c.ShortId,
        Name: c.Name.TrimStart('/'),
        Image: c.Image,
        State: c.State.ToString(),
        Status: c.Status,
        Tone: ContainerHealth.Tone(c).ToString(),
        IsRunning: c.IsRunning,
        Service: c.ComposeService,
        Created: c.Created,
        Ports: [..c.Ports.Select(p => new PortDto(p.Display, p.PublicPort is { } public_ ? public_ : null, p.Protocol))]);
}
