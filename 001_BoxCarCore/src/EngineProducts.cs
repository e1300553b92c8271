/*
 * Maps a Docker endpoint to the product that serves it, gives that product's display name, and
 * builds the CLI command that starts or stops it. Identify dispatches on the URI scheme: unix
 * sockets go through IdentifySocketPath's substring checks, and named pipes are matched by pipe
 * name. StartCommand and StopCommand then take that product and the same endpoint. Colima's
 * profile comes from the socket's parent folder. A null command means no CLI applies on this OS.
 */
namespace BoxCar.Core;

/// <summary>
/// One engine CLI invocation. A detached command only has to launch (an app that keeps running);
/// the others are waited for up to <see cref="TimeoutSeconds"/>.
/// </summary>
public sealed record EngineCommand(string FileName, IReadOnlyList<string> Arguments, int TimeoutSeconds, bool Detached = false);

/// <summary>Which product serves an endpoint, its name, and how its own CLI starts and stops it.</summary>
public static class EngineProducts
{
    /// <summary>
    /// Unknown and any other value fall through to the generic "Docker engine" label.
    /// </summary>
    public static string DisplayName(EngineProduct product) => product switch
    {
        EngineProduct.OrbStack => "OrbStack",
        EngineProduct.Colima => "Colima",
        EngineProduct.DockerDesktop => "Docker Desktop",
        EngineProduct.RancherDesktop => "Rancher Desktop",
        EngineProduct.Podman => "Podman",
        EngineProduct.SystemDockerd => "system dockerd",
        _ => "Docker engine",
    };

    /// <summary>
    /// A null endpoint has a null scheme and lands on Unknown; pipe names are lowercased before
    /// matching.
    /// </summary>
    public static EngineProduct Identify(Uri? endpoint) => endpoint?.Scheme switch
    {
        "unix" => IdentifySocketPath(DockerEndpoint.UnixSocketPath(endpoint)),
        "npipe" => EndpointProbe.PipeName(endpoint).ToLowerInvariant() switch
        {
            "docker_engine" or "dockerdesktoplinuxengine" => EngineProduct.DockerDesktop,
            var pipe when pipe.StartsWith("podman", StringComparison.Ordinal) => EngineProduct.Podman,
            _ => EngineProduct.Unknown,
        },
        _ => EngineProduct.Unknown,
    };

    /// <summary>The product from the well-known socket locations DockerEndpointLocator probes.</summary>
    public static EngineProduct IdentifySocketPath(string socketPath)
    {
        // Backslashes become slashes, so Windows-style paths match the same forward-slash
        // patterns.
        var path = socketPath.Replace('\\', '/');
        bool Has(string part) => path.Contains(part, StringComparison.OrdinalIgnoreCase);
        // The first match wins. Podman is tested before Docker Desktop, so
        // "/home/u/.docker/run/podman.sock" identifies as Podman.
        if (Has("/.orbstack/")) return EngineProduct.OrbStack;
        if (Has("/.colima/")) return EngineProduct.Colima;
        if (Has("/.rd/")) return EngineProduct.RancherDesktop;
        if (Has("podman")) return EngineProduct.Podman;
        if (Has("/.docker/run/") || Has("/.docker/desktop/") || Has("com.docker.docker")) return EngineProduct.DockerDesktop;
        // && binds tighter than ||, so this matches either of the two fixed paths or any
        // docker.sock under /run/user/, e.g. "/run/user/1000/docker.sock".
        if (path is "/var/run/docker.sock" or "/run/docker.sock" || path.EndsWith("/docker.sock", StringComparison.Ordinal) && path.StartsWith("/run/user/", StringComparison.Ordinal))
            return EngineProduct.SystemDockerd;
        return EngineProduct.Unknown;
    }

    /// <summary>
    /// Uses the running OS; the overload below takes the OS as an argument.
    /// </summary>
    public static EngineCommand? StartCommand(EngineProduct product, Uri? endpoint) =>
        StartCommand(product, endpoint, EngineLayout.CurrentOs());

    /// <summary>Null when BoxCar cannot start the product itself (a system daemon, an unknown engine).</summary>
    public static EngineCommand? StartCommand(EngineProduct product, Uri? endpoint, EngineLayout.Os os) => product switch
    {
        EngineProduct.OrbStack when os == EngineLayout.Os.MacOS => new("orb", ["start"], 120),
        EngineProduct.Colima when os != EngineLayout.Os.Windows => new("colima", ["start", .. ColimaProfile(endpoint)], 300),
        EngineProduct.DockerDesktop => new("docker", ["desktop", "start"], 180),
        EngineProduct.RancherDesktop => new("rdctl", ["start"], 180, Detached: true),
        EngineProduct.Podman when os != EngineLayout.Os.Linux => new("podman", ["machine", "start"], 300),
        _ => null,
    };

    /// <summary>
    /// Reads the running OS itself. Rancher Desktop's shutdown is waited for, while its start is
    /// detached.
    /// </summary>
    public static EngineCommand? StopCommand(EngineProduct product, Uri? endpoint) => product switch
    {
        EngineProduct.OrbStack when EngineLayout.CurrentOs() == EngineLayout.Os.MacOS => new("orb", ["stop"], 60),
        EngineProduct.Colima when EngineLayout.CurrentOs() != EngineLayout.Os.Windows => new("colima", ["stop", .. ColimaProfile(endpoint)], 120),
        EngineProduct.DockerDesktop => new("docker", ["desktop", "stop"], 120),
        EngineProduct.RancherDesktop => new("rdctl", ["shutdown"], 120),
        EngineProduct.Podman when EngineLayout.CurrentOs() != EngineLayout.Os.Linux => new("podman", ["machine", "stop"], 120),
        _ => null,
    };

    // ~/.colima/<profile>/docker.sock names its profile; "default" needs no flag.
    private static string[] ColimaProfile(Uri? endpoint)
    {
        // Null and non-unix endpoints get no profile flag.
        if (endpoint?.Scheme != "unix") return [];
        // "/home/u/.colima/work/docker.sock" has the parent folder "work", which yields
        // ["--profile", "work"].
        var profile = Path.GetFileName(Path.GetDirectoryName(DockerEndpoint.UnixSocketPath(endpoint)));
        return string.IsNullOrEmpty(profile) || profile == "default" ? [] : ["--profile", profile];
    }
}
