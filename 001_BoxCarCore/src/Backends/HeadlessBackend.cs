namespace BoxCar.Core.Backends;

/// <summary>
/// A connected backend plus where it points and whether it's the mock — the bundle the
/// headless host needs to stand the agent and watchdog up before any client connects. <see cref="BackendSession"/>
/// does the same for the GUI client (it also owns the <see cref="DockerEndpoint"/> the client surfaces); this is
/// the host-side counterpart that constructs the same way, without a connection to shed on disconnect.
/// </summary>
public sealed record HeadlessBackend(
    IDockerBackend Backend,
    DockerEndpoint? Endpoint,
    bool IsMock,
    EngineKind Kind = EngineKind.External)
{
    /// <summary>
    /// Selects the backend exactly as the client does — the user's <see cref="EngineMode"/>, then Auto: the
    /// availability-aware preference (system service → bundled → a supported external socket, else the mock), never
    /// the headless-trap <c>latest</c> — and connects the real Docker.DotNet client at the discovered endpoint.
    /// </summary>
    public static HeadlessBackend Create() =>
        Create(settings: new SettingsStore().Current,
               host: DiscoveryHost.Current,
               isSystemServiceInstalled: EngineLayout.IsSystemServiceInstalled);

    /// <summary>
    /// The seam behind <see cref="Create()"/>: settings, host and the system-service probe are injected so the
    /// host-side selection is exercised in-memory — no live engine to connect to in tests. An
    /// <see cref="EngineKind.Mock"/> selection yields the empty mock backend; anything else connects at the
    /// discovered endpoint.
    /// </summary>
    public static HeadlessBackend Create(UserSettings settings, DiscoveryHost host, Func<bool> isSystemServiceInstalled)
    {
        // BundledAvailable is evaluated before resolving, so an Auto choice on macOS skips the
        // bundled engine until its VM socket file exists, while Windows always counts it as
        // available.
        var selection = EngineSelection.Resolve(settings, BundledAvailable(host), host, isSystemServiceInstalled);
        // A Mock selection returns before any endpoint fallback, so the mock never carries an
        // endpoint and no Docker.DotNet client is built for it.
        if (selection.Kind == EngineKind.Mock)
            return new HeadlessBackend(new MockDockerBackend(), Endpoint: null, IsMock: true, EngineKind.Mock);

        // No discovered endpoint (a nonstandard explicit socket path) → fall back to the platform default socket/pipe.
        var endpoint = selection.Endpoint ?? (host.IsWindows
            ? new DockerEndpoint(new Uri("npipe://./pipe/docker_engine"), "Docker Desktop pipe (default)")
            : new DockerEndpoint(new Uri("unix://" + host.SystemDockerSocket), "default socket"));

        // The Kind passed on is the selection's, not inferred from the endpoint, so a
        // default-socket fallback still reports the engine that was chosen; the returned Endpoint
        // is never null on this path.
        return new HeadlessBackend(new DockerDotNetBackend(endpoint.Uri), endpoint, IsMock: false, selection.Kind);
    }

    // Where the bundled engine lands: Windows installs it inside the app (available while the app is present — the
    // agent runs inside the app); macOS puts the data disk inside the VM, which only exists once the engine is
    // provisioned. Mirrors DiscoveryHost.DetectBundledSocket's two cases.
    internal static bool BundledAvailable(DiscoveryHost host)
        => host.IsWindows || (host.IsMacOS && File.Exists(host.MacVmDockerSocket));
}
