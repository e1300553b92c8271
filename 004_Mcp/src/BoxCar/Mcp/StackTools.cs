/*
 * Exposes exec and compose control as MCP tools that change what runs in containers. Every public
 * tool first calls Guard.RequireVerifyTools, which rereads the settings on each call and throws an
 * McpException when the toggle is off. Only after that check does a StackOperations do the work
 * inside Adapt.Run, with its outcome serialized through DockerTools.Json. The four compose tools
 * all funnel through RunComposeAsync and differ only in action, service list, build flag and
 * default timeout.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BoxCar.Core;
using BoxCar.Core.Compose;
using BoxCar.Core.Git;
using BoxCar.Core.Operations;
using ModelContextProtocol.Server;

namespace BoxCar.Mcp;

// The verify half of the edit/verify loop. These change a container's real
// behaviour, not merely observe it, so every one is held behind the opt-in
// toggle and refuses with a named opening otherwise.
[McpServerToolType]
public static class StackTools
{
    [McpServerTool(Name = "exec_in_container"), Description(
        "Run a command inside a running container and return its output and " +
        "exit code. Pass argv as an array — no shell is involved, so use " +
        "[\"sh\",\"-lc\",\"…\"] explicitly when you want shell syntax. Use this " +
        "to check config, hit a health endpoint from inside the network, or " +
        "inspect state after a fix.")]
    public static Task<string> ExecInContainer(
        IDockerBackend backend,
        SettingsStore settings,
        [Description("Container id (short or full) or name")] string container,
        [Description("Command as argv, e.g. [\"cat\",\"/etc/hosts\"]")] string[] command,
        [Description("Working directory inside the container (optional)")] string? workdir = null,
        [Description("Seconds before the command is killed (default 30, max 120)")] int timeoutSeconds = 30,
        CancellationToken ct = default)
    {
        // Runs synchronously, before any task is created, so a refusal throws from the method
        // itself and no container is touched.
        Guard.RequireVerifyTools(settings);

        return Adapt.Run(async () =>
        {
            // This tool has no GitRepoService parameter, so it builds its own instead of using the
            // injected singleton.
            var ops = new StackOperations(backend, settings, new GitRepoService());
            var outcome = await ops.ExecAsync(container, command, workdir, timeoutSeconds, ct);
            return JsonSerializer.Serialize(outcome, DockerTools.Json);
        });
    }

    /// <summary>
    /// The single service is wrapped in a one-element array, and build is forced to true, so this
    /// tool always rebuilds.
    /// </summary>
    [McpServerTool(Name = "compose_rebuild_service"), Description(
        "Rebuild one service's image and recreate just that container, leaving " +
        "its dependencies running. This is the fix-and-verify step: call it " +
        "after editing code, then read container_logs. Only works for compose " +
        "projects running from a repo connected to BoxCar.")]
    public static Task<string> ComposeRebuildService(
        IDockerBackend backend,
        SettingsStore settings,
        GitRepoService git,
        [Description("Compose project name (from list_containers)")] string project,
        [Description("Service to rebuild")] string service,
        [Description("Seconds before the build is abandoned (default 300, max 900)")] int timeoutSeconds = 300,
        CancellationToken ct = default)
        => RunComposeAsync(backend, settings, git, project, new[] { service },
            ComposeAction.RebuildService, build: true, timeoutSeconds, defaultTimeout: 300, ct);

    /// <summary>
    /// Here build comes from the caller, and a null services array is passed on unchanged.
    /// </summary>
    [McpServerTool(Name = "compose_up"), Description(
        "Start (or recreate) a compose project's services, optionally " +
        "rebuilding images first. Waits for services that declare a healthcheck; " +
        "services without one are only started, not proven ready.")]
    public static Task<string> ComposeUp(
        IDockerBackend backend,
        SettingsStore settings,
        GitRepoService git,
        [Description("Compose project name (from list_containers)")] string project,
        [Description("Services to start; omit for the whole project")] string[]? services = null,
        [Description("Rebuild images before starting")] bool build = false,
        [Description("Seconds before the operation is abandoned (default 300, max 900)")] int timeoutSeconds = 300,
        CancellationToken ct = default)
        => RunComposeAsync(backend, settings, git, project, services,
            ComposeAction.Up, build, timeoutSeconds, defaultTimeout: 300, ct);

    /// <summary>
    /// build is fixed to false, and the default of 120 is passed as defaultTimeout to match the
    /// parameter's own default.
    /// </summary>
    [McpServerTool(Name = "compose_restart"), Description(
        "Restart a compose project's services without rebuilding. Use when the " +
        "fix is configuration or data rather than code.")]
    public static Task<string> ComposeRestart(
        IDockerBackend backend,
        SettingsStore settings,
        GitRepoService git,
        [Description("Compose project name (from list_containers)")] string project,
        [Description("Services to restart; omit for the whole project")] string[]? services = null,
        [Description("Seconds before the operation is abandoned (default 120, max 900)")] int timeoutSeconds = 120,
        CancellationToken ct = default)
        => RunComposeAsync(backend, settings, git, project, services,
            ComposeAction.Restart, build: false, timeoutSeconds, defaultTimeout: 120, ct);

    /// <summary>
    /// No service list is accepted, so null is always passed, along with build set to false.
    /// </summary>
    [McpServerTool(Name = "compose_down"), Description(
        "Stop and remove a compose project's containers and its network. Named " +
        "volumes and images are never removed.")]
    public static Task<string> ComposeDown(
        IDockerBackend backend,
        SettingsStore settings,
        GitRepoService git,
        [Description("Compose project name (from list_containers)")] string project,
        [Description("Seconds before the operation is abandoned (default 120, max 900)")] int timeoutSeconds = 120,
        CancellationToken ct = default)
        => RunComposeAsync(backend, settings, git, project, null,
            ComposeAction.Down, build: false, timeoutSeconds, defaultTimeout: 120, ct);

    /// <summary>
    /// Common path for all four compose tools, and the only place here where the guard, the
    /// StackOperations call and serialization meet for compose actions.
    /// </summary>
    private static Task<string> RunComposeAsync(
        IDockerBackend backend,
        SettingsStore settings,
        GitRepoService git,
        string project,
        string[]? services,
        ComposeAction action,
        bool build,
        int timeoutSeconds,
        int defaultTimeout,
        CancellationToken ct)
    {
        // Checked before Adapt.Run so a disabled toggle refuses even when the project name is
        // invalid.
        Guard.RequireVerifyTools(settings);

        return Adapt.Run(async () =>
        {
            var ops = new StackOperations(backend, settings, git);
            // timeoutSeconds and the tool's own default are both handed to ComposeAsync, which
            // receives each value unchanged from this method.
            var outcome = await ops.ComposeAsync(project, services, action, build, timeoutSeconds, defaultTimeout, ct);
            return JsonSerializer.Serialize(outcome, DockerTools.Json);
        });
    }
}
