using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BoxCar.Core.Services;

/// <summary>
/// Renders a catalogue service as a compose file, and the connection text shown once it runs.
/// </summary>
public static class DevServiceCompose
{
    /// <summary>
    /// The generated password as compose interpolates it from the environment the start passes;
    /// the file itself never holds it.
    /// </summary>
    public const string Password = "${BOXCAR_SERVICE_PASSWORD}";

    // Letters and digits only: the password goes into URLs and connection strings unescaped.
    const string PasswordChars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

    /// <summary>
    /// The compose file for a service, with its ports published on <paramref name="hostPorts"/>
    /// (container port → host port; a missing entry keeps the container port) and its web UI
    /// when <paramref name="adminHostPort"/> is given. Throws ArgumentOutOfRangeException for a
    /// host port outside 1–65535.
    /// </summary>
    public static string Build(
        DevService service,
        IReadOnlyDictionary<int, int> hostPorts,
        bool eulaAccepted,
        int? adminHostPort)
    {
        var admin = adminHostPort is not null ? service.Admin : null;
        var ports = service.Ports
            .Select(p => (Host: service.FixedPorts ? p.Container : hostPorts.GetValueOrDefault(p.Container, p.Container), p.Container))
            .ToList();
        List<(int Host, int Container)> adminPorts = admin is null ? [] : [(adminHostPort!.Value, admin.ContainerPort)];
        foreach (var (host, _) in ports.Concat(adminPorts))
            if (host is < 1 or > 65535)
                throw new ArgumentOutOfRangeException("port", $"Port {host} is invalid.");
        // A web UI sharing the service's network is reached through the service container's ports.
        if (admin is { SharesNetwork: true }) { ports.AddRange(adminPorts); adminPorts = []; }

        var environment = new Dictionary<string, string>(service.Environment);
        if (service.Eula is { } eula && eulaAccepted) environment[eula.EnvVar] = eula.AcceptedValue;

        var yaml = new StringBuilder();
        yaml.Append("name: ").AppendLine(Quote(service.Project));
        yaml.AppendLine("services:");
        yaml.Append("  ").Append(service.Id).AppendLine(":");
        yaml.Append("    image: ").AppendLine(Quote(service.Image));
        yaml.Append("    container_name: ").AppendLine(Quote(service.Project));
        if (service.Platform is { } platform) yaml.Append("    platform: ").AppendLine(Quote(platform));
        AppendMap(yaml, "environment", environment);
        AppendPorts(yaml, ports);
        if (admin is null) return yaml.ToString();

        yaml.Append("  ").Append(service.AdminService).AppendLine(":");
        yaml.Append("    image: ").AppendLine(Quote(admin.Image));
        yaml.Append("    container_name: ").AppendLine(Quote(service.Project + "_admin"));
        AppendMap(yaml, "environment", admin.Environment);
        if (admin.SharesNetwork) yaml.Append("    network_mode: ").AppendLine(Quote("service:" + service.Id));
        AppendPorts(yaml, adminPorts);
        // Each file is an inline compose config, mounted read-only at its path.
        var files = (admin.Files ?? new Dictionary<string, string>()).Select((f, i) => (Config: $"{service.AdminService}-{i}", f.Key, f.Value)).ToList();
        if (files.Count == 0) return yaml.ToString();
        yaml.AppendLine("    configs:");
        foreach (var (config, target, _) in files)
            yaml.Append("      - source: ").AppendLine(Quote(config)).Append("        target: ").AppendLine(Quote(target));
        yaml.AppendLine("configs:");
        foreach (var (config, _, content) in files)
            yaml.Append("  ").Append(config).AppendLine(":").Append("    content: ").AppendLine(Quote(content));
        return yaml.ToString();
    }

    /// <summary>
    /// A random client password of <paramref name="length"/> letters and digits, with at least one
    /// upper-case letter, one lower-case letter and one digit so SQL Server's policy accepts it.
    /// </summary>
    public static string NewPassword(int length)
    {
        string password;
        do password = RandomNumberGenerator.GetString(PasswordChars, length);
        while (!password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit));
        return password;
    }

    /// <summary>How a client reaches the service on <paramref name="hostPort"/>.</summary>
    public static string Connection(DevService service, int hostPort, string? password) =>
        service.ConnectionFormat
            .Replace("{port}", hostPort.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{password}", password ?? "<password>", StringComparison.Ordinal);

    /// <summary>Where the web UI opens and how to sign in to it.</summary>
    public static string AdminConnection(DevService service, int hostPort, string? password) =>
        service.Admin is { } admin
            ? $"{admin.Url(hostPort)}, signed in as {admin.Username} with password {password ?? "<password>"}"
            : "";

    static void AppendMap(StringBuilder yaml, string key, IReadOnlyDictionary<string, string> map)
    {
        if (map.Count == 0) return;
        yaml.Append("    ").Append(key).AppendLine(":");
        foreach (var (name, value) in map)
            yaml.Append("      ").Append(name).Append(": ").AppendLine(Quote(value));
    }

    static void AppendPorts(StringBuilder yaml, List<(int Host, int Container)> ports)
    {
        if (ports.Count == 0) return;
        yaml.AppendLine("    ports:");
        // Quoted, so YAML 1.1 never reads "host:container" as a base-60 number.
        foreach (var (host, container) in ports)
            yaml.Append("      - ").AppendLine(Quote($"{host}:{container}"));
    }

    // A YAML double-quoted scalar; the catalogue's text needs no escapes beyond these.
    static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
}
