using BoxCar.Core.Compose;
using BoxCar.Core.Models;
using BoxCar.Core.Secrets;
using BoxCar.Core.Services;
namespace BoxCar.Core.Operations;

/// A catalogue service prepared for `compose up`: the rendered compose file
/// and the environment it needs (a generated client password). Shared so the
/// UI and the agent surfaces start services through one path.
public sealed record PreparedService(
    string ComposeFile,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Environment);

/// Dev services: catalogue-driven compose start with a generated client
/// password.
public sealed class ServiceOperations(ISecretStore secrets, string servicesRoot)
{
    public const int StartTimeoutSeconds = 900;
    public const int LegacyDownTimeoutSeconds = 120;
    /// Stops a legacy pre-`boxcar_` container squatting on the fixed
    /// identity's name, which an umbrella `up` would silently adopt.
    public static IReadOnlyList<string> LegacyDownArgs(DevService service) =>
        ["compose", "--ansi", "never", "--progress", "plain", "-p", service.LegacyProject, "down"];

    public string ComposeFile(DevService service) =>
        Path.Combine(servicesRoot, service.Id, "compose.yaml");

    public static string SecretKey(DevService service) => $"service/{service.Id}/password";

    /// The generated client password from the last start, if any. Null for
    /// services that don't use one.
    public async Task<string?> PasswordAsync(DevService service, CancellationToken ct = default) =>
        service.HasPassword ? await secrets.GetAsync(SecretKey(service), ct).ConfigureAwait(false) : null;

    /// Renders a service's compose file and the environment compose needs —
    /// generating and remembering the client password on first use. Throws an
    /// OperationException when the EULA gate fails.
    public async Task<PreparedService> PrepareAsync(
        DevService service,
        IReadOnlyDictionary<int, int> hostPorts,
        bool eulaAccepted,
        CancellationToken ct = default,
        int? adminHostPort = null)
    {
        // The EULA check runs before rendering or password generation, so a refused start stores
        // nothing.
        if (service.Eula is { } gate && !eulaAccepted)
            throw new OperationException($"{service.Name} will not start until you accept the {gate.Name}.");
        string yaml;
        try
        {
            yaml = DevServiceCompose.Build(service, hostPorts, eulaAccepted, adminHostPort);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            // Keeps the exception text before the first '(' to drop the parameter-name suffix,
            // e.g. "Port 70000 is invalid. (Parameter 'port')" becomes "Port 70000 is invalid."
            throw new OperationException($"{ex.Message.Split('(')[0].Trim()} Ports run from 1 to 65535.");
        }

        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        if (service.HasPassword)
        {
            var password = await secrets.GetAsync(SecretKey(service), ct).ConfigureAwait(false);
            // A password is generated only when none is stored, so restarts reuse it and the
            // client keeps working; an empty stored value counts as missing.
            if (string.IsNullOrEmpty(password))
            {
                // 24 is the length passed to the generator.
                password = DevServiceCompose.NewPassword(24);
                await secrets.SetAsync(SecretKey(service), password, ct).ConfigureAwait(false);
            }

            environment["BOXCAR_SERVICE_PASSWORD"] = password;
        }
        // Stops a stale standalone-container warning from every rename.
        environment["COMPOSE_IGNORE_ORPHANS"] = "true";

        var file = ComposeFile(service);
        // The per-service folder under servicesRoot may not exist on first start.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Atomic — a running stack reads the file on every stop/remove.
        var temp = file + ".tmp";
        await File.WriteAllTextAsync(temp, yaml, ct).ConfigureAwait(false);
        File.Move(temp, file, overwrite: true);

        string[] args = ["compose", "--ansi", "never", "--progress", "plain",
                         "-f", file, "up", "-d"];
        return new PreparedService(file,  args, environment);
    }

    /// Starts (or updates) one service: prepares it, stops any legacy
    /// container, then brings it up through the engine CLI.
    public async Task<ComposeOutcome> StartAsync(
        DevService service,
        IReadOnlyDictionary<int, int> hostPorts,
        bool eulaAccepted,
        Uri? endpoint,
        CancellationToken ct = default,
        int? adminHostPort = null)
    {
        var prepared = await PrepareAsync(service, hostPorts, eulaAccepted, ct, adminHostPort).ConfigureAwait(false);
        var workingDir = Path.GetDirectoryName(prepared.ComposeFile)!;
        // An explicit endpoint takes priority; otherwise the located one is used, and if none is
        // found a null Uri is passed.
        var compose = new ComposeCli(DockerCliLocator.DockerBinary, endpoint ?? DockerEndpointLocator.Locate()?.Uri);
        // The legacy down runs first and its result is ignored, so a missing legacy project never
        // blocks the start.
        await compose.RunAsync(workingDir, LegacyDownArgs(service),
            TimeSpan.FromSeconds(LegacyDownTimeoutSeconds), StackOperations.MaxOutputChars, ct).ConfigureAwait(false);
        var result = await compose.RunAsync(workingDir, prepared.Args,
            TimeSpan.FromSeconds(StartTimeoutSeconds), StackOperations.MaxOutputChars, ct, prepared.Environment).ConfigureAwait(false);
        return new ComposeOutcome(service.Project, nameof(ComposeAction.Up), workingDir,
            adminHostPort is not null && service.Admin is not null
                ? [service.Id, service.AdminService] : [service.Id],
            result.Argv, result.ExitCode, result.TimedOut, result.Truncated,
            result.TimedOut ? "Timed out waiting; the image may still be downloading." : null,
            result.Output);
    }
}
