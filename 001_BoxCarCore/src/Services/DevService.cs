using BoxCar.Core.Models;

namespace BoxCar.Core.Services;

/// <summary>
/// One card in the dev-services catalogue: a publisher's image, the ports it listens on and the
/// environment it starts with. Values in <see cref="Environment"/> may hold
/// <see cref="DevServiceCompose.Password"/>, which compose fills in from the generated password.
/// </summary>
public sealed record DevService(
    string Id,
    string Name,
    string Summary,
    string Image,
    string License,
    string LicenseUrl,
    IReadOnlyList<DevServicePort> Ports,
    IReadOnlyDictionary<string, string> Environment,
    string ConnectionFormat,
    bool FixedPorts = false,
    string? Platform = null,
    DevServiceEula? Eula = null,
    DevServiceAdmin? Admin = null,
    string? Note = null)
{
    /// <summary>Whether the service takes the generated client password.</summary>
    public bool HasPassword => Environment.Values.Any(v => v.Contains(DevServiceCompose.Password, StringComparison.Ordinal));

    /// <summary>The compose project the rendered file names itself; also the service container's name.</summary>
    public string Project => "boxcar_" + Id;

    /// <summary>The project the service ran under before the Dockerizit to BoxCar rename.</summary>
    public string LegacyProject => "dockerizit_" + Id;

    /// <summary>The compose service of the web UI, beside <see cref="Id"/> in the same project.</summary>
    public string AdminService => Id + "-admin";

    /// <summary>
    /// The service's own container, including one left by the legacy project, which the next
    /// start stops.
    /// </summary>
    public bool Owns(ContainerInfo container) =>
        container.ComposeService == Id
        && (container.ComposeProject == Project || container.ComposeProject == LegacyProject);

    /// <summary>The web UI's container.</summary>
    public bool OwnsAdmin(ContainerInfo container) =>
        container.ComposeProject == Project && container.ComposeService == AdminService;
}
