namespace BoxCar.Core.Models;

/// <summary>
/// One port a container exposes.
/// Whether it is <i>published</i> to the host is a separate question to ask:
/// publishing is what gives it a host address a web UI can be opened at.
/// </summary>
/// <param name="HostIp">The host address it is bound to, or null when it is not published.</param>
/// <param name="PrivatePort">The port inside the container.</param>
/// <param name="PublicPort">The host port it is published on, or null when it is not published.</param>
/// <param name="Protocol"><c>tcp</c> or <c>udp</c>.</param>
public sealed record PortMapping(
    string HostIp,
    ushort PrivatePort,
    ushort? PublicPort,
    string Protocol)
{
    /// <summary>True when the port is published on the host and has an address to open.</summary>
    public bool IsPublished => PublicPort is not null;

    /// <summary>The conventional <c>host:container</c> spelling, or just the private port.</summary>
    public string Display => IsPublished ? $"{PublicPort}:{PrivatePort}/{Protocol}" : $"{PrivatePort}/{Protocol}";

    /// <summary>
    /// An address to open this in a browser — but only for a published TCP port;
    /// UDP has no notion of one.
    /// </summary>
    public string? LocalUrl => IsPublished && Protocol == "tcp" ? $"http://localhost:{PublicPort}" : null;
}
