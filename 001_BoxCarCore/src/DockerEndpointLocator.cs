/*
 * Finds the Docker engine endpoint a client should use, skipping any endpoint that BoxCar itself
 * owns. Locate honors a DOCKER_HOST value first. Otherwise it falls back to Discover, which
 * collects the user's docker client contexts and then a fixed list of well-known sockets for the
 * host OS. Every candidate goes through one filter: supported scheme, not BoxCar-owned, not a
 * duplicate by Normalize, and either present on disk or answering an EndpointProbe. Each public
 * entry point has an overload that takes an explicit DiscoveryHost; the others default to
 * DiscoveryHost.Current, and file, directory and environment lookups are made relative to that
 * host.
 */
using System.Text.Json;

namespace BoxCar.Core;

public static class DockerEndpointLocator
{
    /// <summary>
    /// Context name that Contexts always drops, along with "default".
    /// </summary>
    public const string BoxCarContextName = "boxcar";

    public static DockerEndpoint? Locate() => Locate(DiscoveryHost.Current);

    public static DockerEndpoint? Locate(DiscoveryHost host)
    {
        // host.Get is consulted before host.Env. A non-empty value is used only if it parses as an
        // absolute URI and is not BoxCar-owned; otherwise discovery runs. The scheme is not
        // checked here, unlike in Discover.
        var fromEnv = host.Get("DOCKER_HOST") ?? host.Env("DOCKER_HOST");
        if (!string.IsNullOrEmpty(fromEnv)
            && Uri.TryCreate(fromEnv, UriKind.Absolute, out var envUri)
            && !IsBoxCarOwned(envUri, host))
        {
            return new DockerEndpoint(envUri, "environment (DOCKER_HOST)");
        }

        var found = Discover(host);
        // Prefers the first candidate that answered a probe. With none live, it takes the earliest
        // candidate in discovery order (contexts with the current one first, then known sockets),
        // and returns null when nothing was found.
        var live = found.FirstOrDefault(e => e.IsLive);
        return (live ?? found.FirstOrDefault())?.Endpoint;
    }

    public static IReadOnlyList<DiscoveredEngine> Discover() => Discover(DiscoveryHost.Current);

    /// <summary>
    /// The token only keeps the work from starting; probes already running are not interrupted.
    /// </summary>
    public static Task<IReadOnlyList<DiscoveredEngine>> DiscoverAsync(CancellationToken ct = default)
        => Task.Run<IReadOnlyList<DiscoveredEngine>>(Discover, ct);

    public static IReadOnlyList<DiscoveredEngine> Discover(DiscoveryHost host)
    {
        // Keys are Normalize results compared case-insensitively, so a socket reached both through
        // a context and a known path is reported once, as its earlier context entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<DiscoveredEngine>();

        void Add(DockerEndpoint endpoint)
        {
            if (!IsSupportedScheme(endpoint.Uri) || IsBoxCarOwned(endpoint.Uri, host)) return;
            if (!seen.Add(Normalize(endpoint.Uri))) return;

            // A unix endpoint counts as installed if its socket file exists or IsInstalled
            // recognizes the path; every other scheme counts as installed. A candidate that is
            // neither installed nor live is dropped.
            var installed = endpoint.Uri.Scheme == "unix"
                ? endpoint.SocketPath is { } p && (File.Exists(p) || IsInstalled(p, host))
                : true;
            // Every surviving candidate is probed, because IsLive decides which one Locate
            // prefers.
            var live = EndpointProbe.Answers(endpoint.Uri);
            if (!installed && !live) return;

            result.Add(new DiscoveredEngine(endpoint, EngineProducts.Identify(endpoint.Uri), live));
        }

        foreach (var ctx in Contexts(host)) Add(ctx);
        foreach (var known in KnownEndpoints(host)) Add(known);

        // Pipe endpoints are kept only when live, so the fixed Windows pipes disappear when
        // nothing listens. A stopped unix install can still remain in the result.
        return [.. result.Where(e => e.Endpoint.Uri.Scheme != "npipe" || e.IsLive)];
    }

    /// <summary>Every docker client context the user has, except the default one and BoxCar's own.</summary>
    internal static IEnumerable<DockerEndpoint> Contexts(DiscoveryHost host)
    {
        // currentContext from config.json only affects ordering. A missing or unreadable config
        // leaves current null, and contexts then sort by name alone.
        var dir = host.DockerConfigDirectory;
        string? current = null;
        try
        {
            var config = Path.Combine(dir, "config.json");
            if (File.Exists(config))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(config));
                if (doc.RootElement.TryGetProperty("currentContext", out var c)) current = c.GetString();
            }
        }
        catch { }

        var contexts = new List<(string Name, Uri EndpointUri)>();
        var metaRoot = Path.Combine(dir, "contexts", "meta");
        try
        {
            if (Directory.Exists(metaRoot))
            {
                // Each context has its own subdirectory holding meta.json. A file that fails to
                // parse, or lacks Name or a parsable Endpoints.docker.Host, is skipped without
                // stopping the others.
                foreach (var sub in Directory.EnumerateDirectories(metaRoot))
                {
                    var meta = Path.Combine(sub, "meta.json");
                    if (!File.Exists(meta)) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(meta));
                        if (!doc.RootElement.TryGetProperty("Name", out var n)) continue;
                        var name = n.GetString();
                        if (name is null) continue;
                        if (doc.RootElement.TryGetProperty("Endpoints", out var eps)
                            && eps.TryGetProperty("docker", out var docker)
                            && docker.TryGetProperty("Host", out var h)
                            && Uri.TryCreate(h.GetString(), UriKind.Absolute, out var uri))
                        {
                            contexts.Add((name, uri));
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }

        // Example: contexts a, b, c, default with current "b" yield b, a, c.
        return [.. contexts
            .Where(c => c.Name is not "default" and not BoxCarContextName)
            .OrderBy(c => c.Name == current ? 0 : 1)
            .ThenBy(c => c.Name, StringComparer.Ordinal)
            .Select(c => new DockerEndpoint(c.EndpointUri, $"docker context '{c.Name}'"))];
    }

    /// <summary>
    /// Well-known sockets that exist before any client context does — a fresh
    /// Docker Desktop install has no context until the user starts an engine.
    /// </summary>
    internal static IEnumerable<DockerEndpoint> KnownEndpoints(DiscoveryHost host)
    {
        // Windows yields only the two fixed pipes; Discover later drops whichever one does not
        // answer.
        if (host.IsWindows)
        {
            yield return new DockerEndpoint(new Uri(@"npipe://./pipe/docker_engine"), "Docker Desktop pipe");
            yield return new DockerEndpoint(new Uri(@"npipe://./pipe/podman-machine-default"), "Podman machine pipe");
            yield break;
        }

        // Order matters because Locate falls back to the earliest non-live candidate. On macOS the
        // first two sockets come before the ~/.colima profiles and the remaining macOS paths.
        var home = host.HomeDirectory;
        if (host.IsMacOS)
        {
            yield return Sock(Path.Combine(home, ".orbstack/run/docker.sock"), "OrbStack");
            yield return Sock(Path.Combine(home, ".docker/run/docker.sock"), "Docker Desktop");
        }
        foreach (var colima in ColimaSockets(home)) yield return Sock(colima, "Colima");
        if (host.IsMacOS)
        {
            yield return Sock(Path.Combine(home, "Library/Containers/com.docker.docker/Data/docker-raw.sock"), "Docker Desktop");
            yield return Sock(Path.Combine(home, ".rd/docker.sock"), "Rancher Desktop");
            yield return Sock(Path.Combine(home, ".local/share/containers/podman/machine/podman.sock"), "Podman machine");
        }
        else
        {
            yield return Sock(Path.Combine(home, ".docker/desktop/docker.sock"), "Docker Desktop");
            // The runtime-directory sockets are offered only when XDG_RUNTIME_DIR is set and
            // non-empty.
            var runtime = host.Env("XDG_RUNTIME_DIR");
            if (!string.IsNullOrEmpty(runtime))
            {
                yield return Sock(Path.Combine(runtime, "docker.sock"), "rootless dockerd");
                yield return Sock(Path.Combine(runtime, "podman/podman.sock"), "Podman");
            }
        }
        // The system socket comes last on every non-Windows host.
        yield return Sock(host.SystemDockerSocket, "system dockerd");
    }

    /// <summary>
    /// Whether a product is present on disk at all, including installs that
    /// are not running.
    /// </summary>
    public static bool IsInstalled(string socketPath) => IsInstalled(socketPath, DiscoveryHost.Current);

    /// <summary>
    /// Only the two matched products can be reported installed without a socket file; every other
    /// path, and any exception, gives false. The ~/.colima case only needs the socket's parent
    /// directory to exist.
    /// </summary>
    internal static bool IsInstalled(string socketPath, DiscoveryHost host)
    {
        try
        {
            return EngineProducts.IdentifySocketPath(socketPath) switch
            {
                EngineProduct.OrbStack => host.IsMacOS && MacAppInstalled("OrbStack", host),
                EngineProduct.Colima => Directory.Exists(Path.GetDirectoryName(socketPath)),
                _ => false,
            };
        }
        catch { return false; }
    }

    /// <summary>
    /// Looks for a bundle named name + ".app" in the host's applications directory and in the
    /// user's own Applications folder.
    /// </summary>
    private static bool MacAppInstalled(string name, DiscoveryHost host) =>
        Directory.Exists(Path.Combine(host.ApplicationsDirectory, name + ".app"))
        || Directory.Exists(Path.Combine(host.HomeDirectory, "Applications", name + ".app"));

    /// <summary>
    /// Lists profile directories under ~/.colima, skipping names that start with "_". It puts
    /// "default" first and the rest in ordinal path order, each mapped to its docker.sock. An
    /// enumeration error gives an empty list.
    /// </summary>
    private static IEnumerable<string> ColimaSockets(string home)
    {
        var profilesRoot = Path.Combine(home, ".colima");
        if (!Directory.Exists(profilesRoot)) return [];
        try
        {
            return [.. Directory.EnumerateDirectories(profilesRoot)
                .Where(d => !Path.GetFileName(d).StartsWith('_'))
                .OrderBy(d => Path.GetFileName(d) == "default" ? 0 : 1)
                .ThenBy(d => d, StringComparer.Ordinal)
                .Select(d => Path.Combine(d, "docker.sock"))];
        }
        catch { return []; }
    }

    public static bool IsBoxCarOwned(Uri endpoint) => IsBoxCarOwned(endpoint, DiscoveryHost.Current);

    /// <summary>
    /// The bundled engine host matches on any host. The machine engine host matches only when the
    /// DiscoveryHost's Os equals the running OS and that OS is not Linux.
    /// </summary>
    public static bool IsBoxCarOwned(Uri endpoint, DiscoveryHost host)
    {
        var normalized = Normalize(endpoint);
        if (normalized == Normalize(host.BundledDockerHost)) return true;
        return host.Os == EngineLayout.CurrentOs() && !host.IsLinux
            && normalized == Normalize(EngineLayout.Machine.DockerHost);
    }

    public static bool IsSupportedScheme(Uri endpoint) =>
        endpoint.Scheme is "unix" or "npipe" or "tcp" or "http" or "https";

    /// <summary>Stable identity: scheme plus local socket path, lowercased pipe name, or the URI without a trailing slash.</summary>
    public static string Normalize(Uri endpoint)
    {
        return endpoint.Scheme switch
        {
            "unix" => "unix:" + DockerEndpoint.UnixSocketPath(endpoint),
            "npipe" => "npipe:" + EndpointProbe.PipeName(endpoint).ToLowerInvariant(),
            _ => endpoint.ToString().TrimEnd('/'),
        };
    }

    internal static DockerEndpoint Sock(string path, string description) =>
        new(new Uri("unix://" + path), description);
}
