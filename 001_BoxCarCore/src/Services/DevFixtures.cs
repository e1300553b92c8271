using System.Globalization;

namespace BoxCar.Core.Services;

/// <summary>A container port an admin service exposes, with its display label.</summary>
public sealed record DevServicePort(int Container, string Label);

/// <summary>
/// The licence agreement a proprietary image requires: accepted by setting
/// <see cref="EnvVar"/> to <see cref="AcceptedValue"/>.
/// </summary>
public sealed record DevServiceEula(string Name, string Url, string EnvVar, string AcceptedValue);

/// <summary>A one-click admin container.</summary>
public sealed record DevServiceAdmin(
    string Name,
    string Image,
    string License,
    string LicenseUrl,
    int ContainerPort,
    int HostPort,
    IReadOnlyDictionary<string, string> Environment,
    string Username,
    IReadOnlyDictionary<string, string>? Files = null,
    bool SharesNetwork = false,
    string? Note = null)
{
    public string Url(int hostPort) => "http://localhost:" + hostPort.ToString(CultureInfo.InvariantCulture);
}
