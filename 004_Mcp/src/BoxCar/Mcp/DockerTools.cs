/*
 * Exposes Docker engine reads and single-container start, stop and restart as MCP tools, each
 * returning text for the agent. Most tools build a fresh EngineOperations over the injected
 * backend for that one call. They then serialize its result with the shared Json options or format
 * log lines as plain text. The volume, network and ping tools call the backend directly. Tools
 * that act on a named container, project or event window run inside Adapt.Run, so an
 * OperationException reaches the client as an McpException with its message. The list tools and
 * ping are not wrapped.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BoxCar.Core;
using BoxCar.Core.Operations;
using ModelContextProtocol.Server;

namespace BoxCar.Mcp;

/// <summary>
/// Stable MCP tool surface. Names stay docker-ish on purpose: agents already
/// know the Docker APIs, and renaming costs them context every time.
/// </summary>
[McpServerToolType]
public static class DockerTools
{
    /// <summary>
    /// Web defaults write camelCase property names, and WriteIndented adds line breaks. RepoTools
    /// and StackTools serialize with this same instance, so a change here reshapes the JSON of
    /// every tool.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Not wrapped in Adapt.Run, so an exception from the summary reaches the server unchanged.
    /// </summary>
    [McpServerTool(Name = "list_containers"), Description(
        "List all containers (running and stopped) with state, image, ports, and compose project. " +
        "The composeWorkingDir label links a container to the source repo that started it.")]
    public static async Task<string> ListContainers(IDockerBackend backend, CancellationToken ct)
    {
        // Built for this call only; no engine state is kept between tool calls.
        var ops = new EngineOperations(backend);
        return JsonSerializer.Serialize(await ops.SummarizeContainersAsync(ct), Json);
    }

    [McpServerTool(Name = "start_container"), Description("Start a stopped container by id or name.")]
    public static Task<string> StartContainer(IDockerBackend backend,
        [Description("Container id (short or full) or name")] string container, CancellationToken ct)
        => Adapt.Run(async () =>
        {
            var ops = new EngineOperations(backend);
            // The reply is a fixed verb plus whatever StartAsync returns, and the stop and restart
            // tools follow the same pattern.
            return "started " + await ops.StartAsync(container, ct);
        });

    [McpServerTool(Name = "stop_container"), Description("Stop a running container by id or name.")]
    public static Task<string> StopContainer(IDockerBackend backend,
        [Description("Container id (short or full) or name")] string container, CancellationToken ct)
        => Adapt.Run(async () =>
        {
            var ops = new EngineOperations(backend);
            return "stopped " + await ops.StopAsync(container, ct);
        });

    [McpServerTool(Name = "restart_container"), Description("Restart a container by id or name.")]
    public static Task<string> RestartContainer(IDockerBackend backend,
        [Description("Container id (short or full) or name")] string container, CancellationToken ct)
        => Adapt.Run(async () =>
        {
            var ops = new EngineOperations(backend);
            return "restarted " + await ops.RestartAsync(container, ct);
        });

    /// <summary>
    /// The 200 default is passed through to RecentLogsAsync unchanged; this method applies no cap
    /// of its own.
    /// </summary>
    [McpServerTool(Name = "container_logs"), Description(
        "Fetch recent log lines from a container (stdout and stderr, most recent last). " +
        "The go-to tool for diagnosing crashes and errors.")]
    public static Task<string> ContainerLogs(IDockerBackend backend,
        [Description("Container id (short or full) or name")] string container,
        [Description("Number of trailing lines to fetch (default 200, max 2000)")] int tail = 200,
        CancellationToken ct = default)
        => Adapt.Run(async () =>
        {
            var ops = new EngineOperations(backend);
            var lines = await ops.RecentLogsAsync(container, tail, ct);
            // An empty result gets a readable marker rather than an empty string.
            if (lines.Count == 0) return "(no log output)";
            // Each line is tagged by stream and joined with '\n', so a stderr line "boom" followed
            // by a stdout line "ok" becomes "ERR boom\nOUT ok".
            return string.Join('\n', lines.Select(l => (l.IsStdErr ? "ERR " : "OUT ") + l.Text));
        });

    [McpServerTool(Name = "inspect_container"), Description(
        "Full docker inspect JSON for a container: config, mounts, network settings, restart policy, exit code.")]
    public static Task<string> InspectContainer(IDockerBackend backend,
        [Description("Container id (short or full) or name")] string container, CancellationToken ct)
        => Adapt.Run(async () =>
        {
            var ops = new EngineOperations(backend);
            // The inspect text is returned as given, without passing through the Json options.
            return await ops.InspectAsync(container, ct);
        });

    [McpServerTool(Name = "list_images"), Description("List local images with tags and sizes.")]
    public static async Task<string> ListImages(IDockerBackend backend, CancellationToken ct)
    {
        var ops = new EngineOperations(backend);
        return JsonSerializer.Serialize(await ops.ListImagesAsync(ct), Json);
    }

    /// <summary>
    /// Serializes the backend's result directly, with no EngineOperations step.
    /// </summary>
    [McpServerTool(Name = "list_volumes"), Description("List named volumes.")]
    public static async Task<string> ListVolumes(IDockerBackend backend, CancellationToken ct)
        => JsonSerializer.Serialize(await backend.ListVolumesAsync(ct), Json);

    [McpServerTool(Name = "list_networks"), Description("List docker networks.")]
    public static async Task<string> ListNetworks(IDockerBackend backend, CancellationToken ct)
        => JsonSerializer.Serialize(await backend.ListNetworksAsync(ct), Json);

    /// <summary>
    /// The bool from PingAsync maps to one of two fixed sentences.
    /// </summary>
    [McpServerTool(Name = "engine_ping"), Description("Check whether the local Docker engine is reachable.")]
    public static async Task<string> EnginePing(IDockerBackend backend, CancellationToken ct)
        => await backend.PingAsync(ct) ? "engine reachable" : "engine NOT reachable";

    [McpServerTool(Name = "container_stats"), Description(
        "Sample a running container's CPU and memory use. Answers 'is it " +
        "actually working or is it thrashing' after a change.")]
    public static Task<string> ContainerStats(IDockerBackend backend,
        [Description("Container id (short or full) or name")] string container,
        [Description("Samples to take, ~1s apart (default 3, max 10)")] int samples = 3,
        CancellationToken ct = default)
        => Adapt.Run(async () =>
        {
            var ops = new EngineOperations(backend);
            var stats = await ops.StatsAsync(container, samples, ct);
            // A null result means no stats were sampled, reported as a not-running message instead
            // of the JSON literal null.
            return stats is null
                ? "(no stats — the container is not running)"
                : JsonSerializer.Serialize(stats, Json);
        });

    [McpServerTool(Name = "recent_events"), Description(
        "Engine events from the recent past (starts, dies, health status, OOM " +
        "kills), newest last. Tells you what actually happened after a restart " +
        "instead of guessing from logs.")]
    public static Task<string> RecentEvents(IDockerBackend backend,
        [Description("How far back to look, in seconds (default 300, max 3600)")] int sinceSeconds = 300,
        [Description("Only events for this container id or name (optional)")] string? container = null,
        CancellationToken ct = default)
        => Adapt.Run(async () =>
        {
            var ops = new EngineOperations(backend);
            // A null container is passed on as is, leaving the event filter to RecentEventsAsync.
            var events = await ops.RecentEventsAsync(sinceSeconds, container, ct);
            return events.Count == 0
                ? "(no events in that window)"
                : JsonSerializer.Serialize(events, Json);
        });

    [McpServerTool(Name = "project_logs"), Description(
        "Recent logs from every service in a compose project, prefixed by " +
        "service name. Use when a failure crosses services (an API 500 caused " +
        "by a database that isn't up).")]
    public static Task<string> ProjectLogs(IDockerBackend backend,
        [Description("Compose project name (from list_containers)")] string project,
        [Description("Services to include; omit for all")] string[]? services = null,
        [Description("Lines per service (default 100, max 500)")] int tailPerService = 100,
        CancellationToken ct = default)
        => Adapt.Run(async () =>
        {
            var ops = new EngineOperations(backend);
            var logs = await ops.ProjectLogsAsync(project, services, tailPerService, ct);
            // Services are separated by a blank line, and every line carries its service name.
            // Only stderr lines get an "ERR " tag, so service "db" with stderr "fatal" and stdout
            // "ready" gives "db | ERR fatal\ndb | ready". If no services come back, the reply is
            // an empty string.
            return string.Join("\n\n", logs.Select(s =>
                s.Lines.Count == 0
                    ? s.Service + " | (no log output)"
                    : string.Join('\n', s.Lines.Select(l =>
                        s.Service + " | " + (l.IsStdErr ? "ERR " : "") + l.Text))));
        });
}
