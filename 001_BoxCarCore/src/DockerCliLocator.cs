namespace BoxCar.Core;

// Resolves the docker CLI for spawned subprocesses: the Per-platform Layout bundle
// (next to the host, or under docker-cli/ beside it), then the macOS per-user CLI,
// then bare `docker` off PATH. Also renders the endpoint as the CLI's host syntax.
public static class DockerCliLocator
{
    public const string BundledDir = "docker-cli";

    /// <summary>
    /// Lazy runs Locate once, so the first lookup fixes the binary for the process's lifetime.
    /// </summary>
    private static readonly Lazy<string> Resolved = new(Locate);

    // The docker CLI binary: next to the app (Per-platform Layout bundle), then the
    // Per-platform Layout bundle under docker-cli/, then the macOS per-user CLI
    // (where a per-user no-admin install puts it), falling back to bare `docker`
    // on PATH. Every subprocess call uses this.
    public static string DockerBinary => Resolved.Value;

    private static string Locate()
    {
        // Windows needs the .exe name for File.Exists to find the binary.
        var name = OperatingSystem.IsWindows() ? "docker.exe" : "docker";
        var bundled = Path.Combine(AppContext.BaseDirectory, name);
        if (File.Exists(bundled))
        {
            return bundled;
        }

        var bundledDir = Path.Combine(AppContext.BaseDirectory, BundledDir, name);
        if (File.Exists(bundledDir))
        {
            return bundledDir;
        }

        var macCli = Path.Combine(AppPaths.MacCliBinDir, name);

        // Bare name leaves resolution to PATH when the subprocess starts; no check is made that it
        // exists there.
        return File.Exists(macCli) ? macCli : name;
    }

    // An endpoint in the CLI's `--host` syntax - a bare named pipe is rewritten to its
    // escaped docker-cli form, everything else passes through.
    public static string HostValue(Uri endpoint) =>
        endpoint.Scheme == "npipe"
            ? $"npipe:////./pipe/{EndpointProbe.PipeName(endpoint)}"
            : endpoint.ToString();
}
