using System.Runtime.CompilerServices;
using BoxCar.Core.Models;
namespace BoxCar.Core.Operations;

/// Container reads and verbs over the engine, shared by the CLI, the agent
/// surfaces and the web host. A container reference is a full id, a short
/// id (any id prefix) or a name, the way docker takes them; the backend
/// always gets the full id.
public sealed class EngineOperations(IDockerBackend backend)
{
    public const int MaxLogTail = 2000;
    public const int MaxStatsSamples = 10;
    public const int MaxEventSeconds = 3600;
    public const int MaxProjectTail = 500;

    /// The container a reference names. An exact id or name wins over an id
    /// prefix; a prefix that fits several containers is refused rather than
    /// acting on an arbitrary one.
    public async Task<ContainerInfo> FindAsync(string reference, CancellationToken ct = default)
    {
        var all = await backend.ListContainersAsync(ct).ConfigureAwait(false);
        if (all.FirstOrDefault(c => c.Id == reference || c.Name == reference) is { } exact)
            return exact;
        var byPrefix = all.Where(c => c.Id.StartsWith(reference, StringComparison.Ordinal)).ToList();
        return byPrefix.Count switch
        {
            1 => byPrefix[0],
            0 => throw new OperationException($"No container has the name or id '{reference}'."),
            _ => throw new OperationException($"'{reference}' matches {byPrefix.Count} containers ({string.Join(", ", byPrefix.Select(c => c.Name))}); give more of the id."),
        };
    }

    /// The full id a reference names, the form engine events carry.
    public async Task<string> ResolveAsync(string reference, CancellationToken ct = default) =>
        (await FindAsync(reference, ct).ConfigureAwait(false)).Id;

    public Task<bool> PingAsync(CancellationToken ct = default) => backend.PingAsync(ct);

    public Task<IReadOnlyList<ContainerInfo>> ListContainersAsync(CancellationToken ct = default) =>
        backend.ListContainersAsync(ct);

    public async Task<IReadOnlyList<ContainerSummary>> SummarizeContainersAsync(CancellationToken ct = default) =>
        [.. (await backend.ListContainersAsync(ct).ConfigureAwait(false)).Select(ContainerSummary.From)];

    public async Task<IReadOnlyList<ImageSummary>> ListImagesAsync(CancellationToken ct = default) =>
        [.. (await backend.ListImagesAsync(ct).ConfigureAwait(false)).Select(ImageSummary.From)];

    public Task<IReadOnlyList<VolumeInfo>> ListVolumesAsync(CancellationToken ct = default) =>
        backend.ListVolumesAsync(ct);

    public Task<IReadOnlyList<NetworkInfo>> ListNetworksAsync(CancellationToken ct = default) =>
        backend.ListNetworksAsync(ct);

    /// Compose projects by name, from the containers' compose labels.
    public async Task<IReadOnlyList<ProjectSummary>> ListProjectsAsync(CancellationToken ct = default)
    {
        var all = await backend.ListContainersAsync(ct).ConfigureAwait(false);
        return
        [
            .. all.Where(c => c.ComposeProject is not null)
                .GroupBy(c => c.ComposeProject!)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ProjectSummary(
                    g.Key,
                    g.Select(c => c.ComposeWorkingDir).FirstOrDefault(d => d is not null) ?? "",
                    [.. g.Select(c => c.ComposeService ?? c.Name).Distinct().Order(StringComparer.Ordinal)],
                    g.Count(c => c.IsRunning),
                    g.Count())),
        ];
    }

    public Task<string> StartAsync(string reference, CancellationToken ct = default) =>
        ActAsync(reference, backend.StartContainerAsync, ct);

    public Task<string> StopAsync(string reference, CancellationToken ct = default) =>
        ActAsync(reference, backend.StopContainerAsync, ct);

    public Task<string> RestartAsync(string reference, CancellationToken ct = default) =>
        ActAsync(reference, backend.RestartContainerAsync, ct);

    private async Task<string> ActAsync(string reference, Func<string, CancellationToken, Task> verb, CancellationToken ct)
    {
        var id = await ResolveAsync(reference, ct).ConfigureAwait(false);
        await verb(id, ct).ConfigureAwait(false);
        return id;
    }

    /// A container's trailing log lines (1..2000), then new ones as they
    /// come when following.
    public async IAsyncEnumerable<LogLine> LogsAsync(string reference, int tail, bool follow,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var id = await ResolveAsync(reference, ct).ConfigureAwait(false);
        var lines = Math.Clamp(tail, 1, MaxLogTail).ToString();
        await foreach (var line in backend.StreamLogsAsync(id, follow, lines, ct).ConfigureAwait(false))
            yield return line;
    }

    /// The last lines a container wrote, oldest first.
    public async Task<IReadOnlyList<LogLine>> RecentLogsAsync(string reference, int tail, CancellationToken ct = default)
    {
        var id = await ResolveAsync(reference, ct).ConfigureAwait(false);
        return await TailAsync(id, Math.Clamp(tail, 1, MaxLogTail), ct).ConfigureAwait(false);
    }

    // An engine may hand back more than asked for, so the tail is cut here as well.
    private async Task<List<LogLine>> TailAsync(string id, int tail, CancellationToken ct)
    {
        List<LogLine> lines = [];
        await foreach (var line in backend.StreamLogsAsync(id, false, tail.ToString(), ct).ConfigureAwait(false))
            lines.Add(line);
        return lines.Count > tail ? lines[^tail..] : lines;
    }

    public async Task<string> InspectAsync(string reference, CancellationToken ct = default)
    {
        var id = await ResolveAsync(reference, ct).ConfigureAwait(false);
        return await backend.InspectContainerAsync(id, ct).ConfigureAwait(false);
    }

    /// Samples (1..10) from the engine's stats stream, about a second apart:
    /// CPU and memory used are averaged over them, the limit is the latest.
    /// Null when the container is not running.
    public async Task<StatsSummary?> StatsAsync(string reference, int samples, CancellationToken ct = default)
    {
        var container = await FindAsync(reference, ct).ConfigureAwait(false);
        if (container.State != ContainerState.Running)
            return null;
        var count = Math.Clamp(samples, 1, MaxStatsSamples);
        List<StatsSample> taken = [];
        await foreach (var sample in backend.StreamStatsAsync(container.Id, ct).ConfigureAwait(false))
        {
            taken.Add(sample);
            if (taken.Count == count)
                break;
        }
        // A stream that ends before its first sample means the container stopped meanwhile.
        if (taken.Count == 0)
            return null;
        static long Mb(ulong bytes) => (long)(bytes / (1024 * 1024));
        List<StatsPoint> points = [.. taken.Select(s => new StatsPoint(s.Time, s.CpuPercent, Mb(s.MemUsageBytes)))];
        return new StatsSummary(
            points.Average(p => p.CpuPercent),
            (long)points.Average(p => p.MemUsedMb),
            Mb(taken[^1].MemLimitBytes),
            taken.Average(s => s.MemPercent),
            points);
    }

    /// Engine events of the last sinceSeconds (1..3600), oldest first,
    /// optionally only those about one container.
    public async Task<IReadOnlyList<EventSummary>> RecentEventsAsync(int sinceSeconds, string? reference, CancellationToken ct = default)
    {
        var only = string.IsNullOrEmpty(reference) ? null : await ResolveAsync(reference, ct).ConfigureAwait(false);
        var until = DateTimeOffset.UtcNow;
        var since = until.AddSeconds(-Math.Clamp(sinceSeconds, 1, MaxEventSeconds));
        var events = await backend.GetEventsAsync(since, until, ct).ConfigureAwait(false);
        return
        [
            .. events.Where(e => only is null || e.ActorId == only)
                .OrderBy(e => e.Time)
                .Select(e => new EventSummary(e.Time, e.Type, e.Action,
                    e.Attributes.GetValueOrDefault("name"), e.Attributes.GetValueOrDefault("exitCode"))),
        ];
    }

    /// The engine's live event stream, until ct is cancelled.
    public IAsyncEnumerable<DockerEvent> WatchEventsAsync(CancellationToken ct = default) =>
        backend.MonitorEventsAsync(ct);

    /// The last tailPerService (1..500) lines of each of a compose project's
    /// services (or just the ones named), by service name.
    public async Task<IReadOnlyList<ServiceLogs>> ProjectLogsAsync(
        string project, IReadOnlyList<string>? services, int tailPerService, CancellationToken ct = default)
    {
        var all = await backend.ListContainersAsync(ct).ConfigureAwait(false);
        var members = all.Where(c => c.ComposeProject == project).ToList();
        if (members.Count == 0)
            throw new OperationException($"No containers belong to compose project '{project}'.");
        var wanted = members
            .Where(c => services is not { Count: > 0 } || services.Contains(c.ComposeService ?? c.Name))
            .GroupBy(c => c.ComposeService ?? c.Name)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToList();
        if (wanted.Count == 0)
            throw new OperationException($"Project '{project}' has no service {string.Join(", ", services!)}; it has "
                + string.Join(", ", members.Select(c => c.ComposeService ?? c.Name).Distinct()) + ".");
        var tail = Math.Clamp(tailPerService, 1, MaxProjectTail);
        List<ServiceLogs> result = [];
        foreach (var service in wanted)
        {
            // Replicas of one service read one after another, then share the service's tail.
            List<LogLine> lines = [];
            foreach (var container in service)
                lines.AddRange(await TailAsync(container.Id, tail, ct).ConfigureAwait(false));
            result.Add(new ServiceLogs(service.Key, lines.Count > tail ? lines[^tail..] : lines));
        }
        return result;
    }
}
