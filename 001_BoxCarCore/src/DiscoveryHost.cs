using BoxCar.Core.Legacy;

namespace BoxCar.Core;

// The host environment Engine Discovery reads: env, $HOME, and the host's own
// Engine sockets & config. A Composition Root instantiates it once; Discovery and
// Provisioning both read it - no boundary re-reads the environment.
public sealed record DiscoveryHost(
    Func<string, string> Env,
    string HomeDirectory,
    EngineLayout.Os Os,
    string SystemDockerSocket = "/var/run/docker.sock",
    Uri OwnedDockerHost = null,
    string ApplicationsDirectory = "/Applications")
{
    /// <summary>
    /// Builds a fresh host from the live process environment on every access; callers meant to
    /// share one should hold the instance.
    /// </summary>
    public static DiscoveryHost Current =>
        new(Environment.GetEnvironmentVariable,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            EngineLayout.CurrentOs(),
            OwnedDockerHost: EngineLayout.User.DockerHost);

    // A BOXCAR_* setting by suffix (BOXCAR_SOCKET, BOXCAR_DOCKER_CONFIG…), falling
    // back to a legacy name through the host's own env, so
    // Provisioning honours exactly the overrides Discovery does.
    public string Get(string suffix) => LegacyEnv.Get(suffix, Env);
    /// <summary>
    /// Only the exact string "1" counts as on; "true", "yes" or a missing value are off.
    /// </summary>
    public bool IsOn(string suffix) => Get(suffix) == "1";

    public bool IsWindows => Os == EngineLayout.Os.Windows;
    public bool IsMacOS => Os == EngineLayout.Os.MacOS;
    public bool IsLinux => Os == EngineLayout.Os.Linux;

    // The macOS VM's own socket - ~/.boxcar/docker.sock, the single source of the
    // path the VM is mounted at and Discovery looks for (Shared, never duplicated).
    public string MacVmDockerSocket => Path.Combine(HomeDirectory, ".boxcar", "docker.sock");

    // The Engine endpoint boxcar owns on THIS host - Docker Desktop's own socket on
    // Windows (the single source Provisioning's sidecar mount and Discovery agree
    // on), the per-user socket on Unix. OwnedDockerHost overrides it: how MacVm.Run
    // points context CLI calls at its VM through the same ordered-step path.
    public Uri BundledDockerHost =>
        OwnedDockerHost ??
        (IsWindows ? new Uri(@"npipe://./pipe/boxcar") : new Uri("unix://" + MacVmDockerSocket));

    // The per-user Docker config dir (~/.docker) - the only config boxcar writes, and
    // the dir a stray foreign Docker install may have dragged a second shell integration
    // into. macOS only: nothing else writes here, and a foreign Desktop's config is
    // not ours to clean.
    public string DockerConfigDirectory => Path.Combine(HomeDirectory, ".docker");
}
