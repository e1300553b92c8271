using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using BoxCar.Core.Models;
using Docker.DotNet;
using Docker.DotNet.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ContainerState = BoxCar.Core.Models.ContainerState;

namespace BoxCar.Core.Backends;

/// <summary>
/// The real IDockerBackend: talks to the engine at <paramref name="endpoint"/> (unix socket, named
/// pipe or tcp) through Docker.DotNet, and shapes its answers into the same records the mock fills.
/// </summary>
public sealed class DockerDotNetBackend(Uri endpoint) : IDockerBackend, IDisposable
{
    private readonly DockerClient _client = new DockerClientConfiguration(endpoint).CreateClient();

    /// <summary>
    /// Compose runs through the docker CLI; handing it this endpoint keeps it on the same engine.
    /// </summary>
    public Uri? Endpoint => endpoint;

    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            await _client.System.PingAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Any failure to reach or hear from the engine reads as "not answering".
            return false;
        }
    }

    // ---- query side --------------------------------------------------

    public async Task<IReadOnlyList<ContainerInfo>> ListContainersAsync(CancellationToken ct = default)
    {
        var containers = await _client.Containers.ListContainersAsync(
            new ContainersListParameters { All = true }, ct).ConfigureAwait(false);
        return [.. containers.Select(c => new ContainerInfo
        {
            Id = c.ID,
            // The engine names containers "/name"; the first name is the container's own.
            Name = c.Names[0].TrimStart('/'),
            Image = c.Image,
            State = Enum.TryParse<ContainerState>(c.State, ignoreCase: true, out var state) ? state : ContainerState.Unknown,
            Status = c.Status,
            Created = new DateTimeOffset(c.Created.ToUniversalTime()),
            // An IPv4 and an IPv6 binding of the same port read the same to every caller, so
            // each host:container pair is listed once.
            Ports = [.. c.Ports.Select(p => new PortMapping(
                p.IP, p.PrivatePort, p.PublicPort == 0 ? null : p.PublicPort, p.Type))
                .DistinctBy(p => (p.PrivatePort, p.PublicPort, p.Protocol))],
            Labels = new Dictionary<string, string>(c.Labels),
            // Bare volume names, the form PrunePreview and ResourceUsage compare against; bind
            // mounts have no volume name and are left out.
            Volumes = [.. c.Mounts.Where(m => m.Type == "volume").Select(m => m.Name)],
            Networks = [.. c.NetworkSettings.Networks.Keys],
        })];
    }

    public async Task<IReadOnlyList<ImageInfo>> ListImagesAsync(CancellationToken ct = default)
    {
        var images = await _client.Images.ListImagesAsync(new ImagesListParameters(), ct).ConfigureAwait(false);
        // The image list leaves its container count uncalculated (-1), so it is counted here from
        // the containers that name each image id.
        var containers = await _client.Containers.ListContainersAsync(
            new ContainersListParameters { All = true }, ct).ConfigureAwait(false);
        return [.. images.Select(i => new ImageInfo
        {
            Id = i.ID,
            RepoTags = [.. i.RepoTags ?? []],
            Created = new DateTimeOffset(i.Created.ToUniversalTime()),
            Size = i.Size,
            Containers = containers.Count(c => c.ImageID == i.ID),
        })];
    }

    public async Task<IReadOnlyList<VolumeInfo>> ListVolumesAsync(CancellationToken ct = default)
    {
        var volumes = await _client.Volumes.ListAsync(ct).ConfigureAwait(false);
        return [.. (volumes.Volumes ?? []).Select(v => new VolumeInfo
        {
            Name = v.Name,
            Driver = v.Driver,
            Mountpoint = v.Mountpoint,
            Created = DateTimeOffset.TryParse(v.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var created)
                ? created
                : null,
        })];
    }

    public async Task<IReadOnlyList<NetworkInfo>> ListNetworksAsync(CancellationToken ct = default)
    {
        var networks = await _client.Networks.ListNetworksAsync(new NetworksListParameters(), ct).ConfigureAwait(false);
        return [.. networks.Select(n => new NetworkInfo
        {
            Id = n.ID,
            Name = n.Name,
            Driver = n.Driver,
            Scope = n.Scope,
            Created = new DateTimeOffset(n.Created.ToUniversalTime()),
        })];
    }

    // ---- container mutations -----------------------------------------

    public Task StartContainerAsync(string id, CancellationToken ct = default) =>
        _client.Containers.StartContainerAsync(id, new ContainerStartParameters(), ct);

    // No wait is given, so the engine uses the container's own stop timeout (compose's
    // stop_grace_period) before it kills.
    public Task StopContainerAsync(string id, CancellationToken ct = default) =>
        _client.Containers.StopContainerAsync(id, new ContainerStopParameters(), ct);

    public Task RestartContainerAsync(string id, CancellationToken ct = default) =>
        _client.Containers.RestartContainerAsync(id, new ContainerRestartParameters(), ct);

    public Task RemoveContainerAsync(string id, bool force, CancellationToken ct = default) =>
        _client.Containers.RemoveContainerAsync(id, new ContainerRemoveParameters { Force = force }, ct);

    public async Task<string> InspectContainerAsync(string id, CancellationToken ct = default)
    {
        var inspect = await _client.Containers.InspectContainerAsync(id, ct).ConfigureAwait(false);
        // The models carry the engine's own field names, so the text reads like `docker inspect`.
        return JsonConvert.SerializeObject(inspect, Formatting.Indented, new StringEnumConverter());
    }

    // ---- images ------------------------------------------------------

    public async Task PullImageAsync(string reference, IProgress<PullProgress> progress, CancellationToken ct = default)
    {
        var (image, tag) = SplitReference(reference);
        string? failure = null;
        await _client.Images.CreateImageAsync(
            new ImagesCreateParameters { FromImage = image, Tag = tag },
            null,
            new Reporter<JSONMessage>(m =>
            {
                // A pull that fails after it started streaming still ends with success at the HTTP
                // level; the failure only shows as an error message in the stream.
                if ((m.Error?.Message ?? m.ErrorMessage) is { Length: > 0 } error)
                    failure = error;
                else
                    progress.Report(new PullProgress(
                        m.Status ?? "", m.ID ?? "", m.Progress?.Current ?? 0, m.Progress?.Total ?? 0));
            }),
            ct).ConfigureAwait(false);
        if (failure is not null)
            throw new InvalidOperationException(failure);
    }

    /// <summary>
    /// Splits "name:tag", "registry:5000/name:tag" or "name@sha256:…" into the image and the tag
    /// or digest the create-image call takes. With no tag it pulls "latest", since an empty tag
    /// would pull every tag of the repository.
    /// </summary>
    internal static (string Image, string Tag) SplitReference(string reference)
    {
        var at = reference.IndexOf('@');
        if (at >= 0)
            return (reference[..at], reference[(at + 1)..]);
        // A colon before the last slash is a registry port, not a tag.
        var colon = reference.LastIndexOf(':');
        return colon > reference.LastIndexOf('/')
            ? (reference[..colon], reference[(colon + 1)..])
            : (reference, "latest");
    }

    public Task RemoveImageAsync(string id, bool force = false, CancellationToken ct = default) =>
        _client.Images.DeleteImageAsync(id, new ImageDeleteParameters { Force = force }, ct);

    public Task RemoveVolumeAsync(string name, CancellationToken ct = default) =>
        _client.Volumes.RemoveAsync(name, cancellationToken: ct);

    public Task RemoveNetworkAsync(string id, CancellationToken ct = default) =>
        _client.Networks.DeleteNetworkAsync(id, ct);

    // ---- prune -------------------------------------------------------

    public async Task<PruneResult> PruneContainersAsync(CancellationToken ct = default)
    {
        var r = await _client.Containers.PruneContainersAsync(new ContainersPruneParameters(), ct).ConfigureAwait(false);
        return new PruneResult([.. r.ContainersDeleted ?? []], r.SpaceReclaimed);
    }

    public async Task<PruneResult> PruneImagesAsync(CancellationToken ct = default)
    {
        // The engine also lists each deleted layer; only the entries that were images count as
        // removed, in the short form the preview shows.
        var images = (await ListImagesAsync(ct).ConfigureAwait(false)).ToDictionary(i => i.Id);
        var r = await _client.Images.PruneImagesAsync(new ImagesPruneParameters(), ct).ConfigureAwait(false);
        return new PruneResult(
            [.. (r.ImagesDeleted ?? []).Where(d => d.Deleted is not null && images.ContainsKey(d.Deleted))
                .Select(d => images[d.Deleted].ShortId)],
            r.SpaceReclaimed);
    }

    public async Task<PruneResult> PruneVolumesAsync(CancellationToken ct = default)
    {
        // From API 1.42 on the engine prunes only anonymous volumes unless told "all"; older
        // engines refuse that filter but already prune every unused volume, as PrunePreview
        // forecasts.
        var version = await _client.System.GetVersionAsync(ct).ConfigureAwait(false);
        var all = System.Version.Parse(version.APIVersion) >= new System.Version(1, 42);
        var r = await _client.Volumes.PruneAsync(new VolumesPruneParameters
        {
            Filters = all ? new Dictionary<string, IDictionary<string, bool>> { ["all"] = new Dictionary<string, bool> { ["true"] = true } } : null,
        }, ct).ConfigureAwait(false);
        return new PruneResult([.. r.VolumesDeleted ?? []], r.SpaceReclaimed);
    }

    public async Task<PruneResult> PruneNetworksAsync(CancellationToken ct = default)
    {
        var r = await _client.Networks.PruneNetworksAsync(new NetworksDeleteUnusedParameters(), ct).ConfigureAwait(false);
        return new PruneResult([.. r.NetworksDeleted ?? []], 0);
    }

    // ---- events / exec -----------------------------------------------

    public async Task<ExecResult> ExecAsync(string id, IReadOnlyList<string> command,
        string? workingDir, TimeSpan timeout, int maxOutputChars, CancellationToken ct = default)
    {
        var exec = await _client.Exec.ExecCreateContainerAsync(id, new ContainerExecCreateParameters
        {
            Cmd = [.. command],
            WorkingDir = workingDir,
            AttachStdout = true,
            AttachStderr = true,
        }, ct).ConfigureAwait(false);

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        var output = new StringBuilder();
        var truncated = false;
        try
        {
            using var stream = await _client.Exec.StartAndAttachContainerExecAsync(exec.ID, false, deadline.Token)
                .ConfigureAwait(false);
            // Output past the cap is read and dropped rather than left unread, so the command can
            // run to its end and report an exit code.
            await foreach (var (text, _) in ReadTextAsync(stream, deadline.Token).ConfigureAwait(false))
            {
                var room = maxOutputChars - output.Length;
                truncated |= text.Length > room;
                output.Append(text, 0, Math.Min(room, text.Length));
            }
        }
        catch (Exception) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // The command is still running in the container; there is no exit code to report.
            return new ExecResult(null, output.ToString(), TimedOut: true, truncated);
        }

        var inspect = await _client.Exec.InspectContainerExecAsync(exec.ID, ct).ConfigureAwait(false);
        return new ExecResult((int)inspect.ExitCode, output.ToString(), TimedOut: false, truncated);
    }

    public async IAsyncEnumerable<DockerEvent> MonitorEventsAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var message in Bridge<Message>(
            (progress, token) => _client.System.MonitorEventsAsync(new ContainerEventsParameters(), progress, token),
            ct).ConfigureAwait(false))
            yield return ToEvent(message);
    }

    public async Task<IReadOnlyList<DockerEvent>> GetEventsAsync(DateTimeOffset since, DateTimeOffset until, CancellationToken ct = default)
    {
        // With an until the engine replays its history up to then and closes the stream, so the
        // call returns once the list is complete. The times go as "seconds.fraction": whole
        // seconds would cut off whatever happened in the last second before until.
        static string Seconds(DateTimeOffset t) => (t.ToUnixTimeMilliseconds() / 1000m).ToString("0.000", CultureInfo.InvariantCulture);
        var events = new List<DockerEvent>();
        await _client.System.MonitorEventsAsync(
            new ContainerEventsParameters
            {
                Since = Seconds(since),
                Until = Seconds(until),
            },
            new Reporter<Message>(m => events.Add(ToEvent(m))),
            ct).ConfigureAwait(false);
        return events;
    }

    private static DockerEvent ToEvent(Message m) => new(
        m.Type ?? "",
        m.Action ?? "",
        m.Actor?.ID ?? "",
        m.Actor?.Attributes is { } attributes ? new Dictionary<string, string>(attributes) : new Dictionary<string, string>(),
        DateTimeOffset.FromUnixTimeMilliseconds(m.TimeNano / 1_000_000));

    // ---- streams -----------------------------------------------------

    public async IAsyncEnumerable<LogLine> StreamLogsAsync(string id, bool follow, string tail = "500",
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // A TTY container logs one raw stream instead of stdout/stderr frames, and the reader has
        // to be told which it gets.
        var inspect = await _client.Containers.InspectContainerAsync(id, ct).ConfigureAwait(false);
        using var stream = await _client.Containers.GetContainerLogsAsync(id, inspect.Config.Tty,
            new ContainerLogsParameters
            {
                ShowStdout = true,
                ShowStderr = true,
                Follow = follow,
                Tail = tail,
                Timestamps = true,
            }, ct).ConfigureAwait(false);

        // Frames do not follow line breaks, so each stream keeps its unfinished line until the
        // rest of it arrives. Index 0 is stdout, 1 is stderr.
        string[] pending = ["", ""];
        await foreach (var (text, isStdErr) in ReadTextAsync(stream, ct).ConfigureAwait(false))
        {
            var lines = (pending[isStdErr ? 1 : 0] + text).Split('\n');
            pending[isStdErr ? 1 : 0] = lines[^1];
            foreach (var line in lines[..^1])
                yield return ToLogLine(line, isStdErr);
        }
        // A last line without a newline is still part of the log.
        for (var i = 0; i < pending.Length; i++)
            if (pending[i].Length > 0)
                yield return ToLogLine(pending[i], isStdErr: i == 1);
    }

    /// <summary>
    /// With timestamps on, every line starts with its RFC 3339 time and a space; that moves into
    /// Timestamp and the rest is the text.
    /// </summary>
    private static LogLine ToLogLine(string line, bool isStdErr)
    {
        line = line.TrimEnd('\r');
        var space = line.IndexOf(' ');
        return space > 0 && DateTimeOffset.TryParse(line.AsSpan(0, space), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var time)
            ? new LogLine(line[(space + 1)..], isStdErr, time)
            : new LogLine(line, isStdErr);
    }

    public async IAsyncEnumerable<StatsSample> StreamStatsAsync(string id,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var s in Bridge<ContainerStatsResponse>(
            (progress, token) => _client.Containers.GetContainerStatsAsync(id, new ContainerStatsParameters { Stream = true }, progress, token),
            ct).ConfigureAwait(false))
            yield return ToSample(s);
    }

    /// <summary>
    /// Computed as <c>docker stats</c> does: CPU is the container's share of the host's CPU time
    /// since the previous reading, scaled by the online CPUs; memory leaves out the inactive page
    /// cache the kernel can reclaim; network and block I/O are cumulative totals.
    /// </summary>
    private static StatsSample ToSample(ContainerStatsResponse s)
    {
        var cpuDelta = (double)s.CPUStats.CPUUsage.TotalUsage - s.PreCPUStats.CPUUsage.TotalUsage;
        var systemDelta = (double)s.CPUStats.SystemUsage - s.PreCPUStats.SystemUsage;
        var cpus = s.CPUStats.OnlineCPUs != 0 ? s.CPUStats.OnlineCPUs : (uint)(s.CPUStats.CPUUsage.PercpuUsage?.Count ?? 0);
        var cpuPercent = cpuDelta > 0 && systemDelta > 0 ? cpuDelta / systemDelta * cpus * 100 : 0;

        // cgroup v1 names the cache total_inactive_file, cgroup v2 inactive_file.
        var memory = s.MemoryStats;
        var stats = memory.Stats ?? new Dictionary<string, ulong>();
        var cache = stats.TryGetValue("total_inactive_file", out var v1) ? v1
            : stats.TryGetValue("inactive_file", out var v2) ? v2 : 0;
        var used = cache < memory.Usage ? memory.Usage - cache : memory.Usage;

        var networks = s.Networks?.Values ?? [];
        var blkio = s.BlkioStats?.IoServiceBytesRecursive ?? [];
        ulong Blk(string op) => blkio.Where(e => string.Equals(e.Op, op, StringComparison.OrdinalIgnoreCase))
            .Aggregate(0UL, (sum, e) => sum + e.Value);
        return new StatsSample(
            new DateTimeOffset(s.Read.ToUniversalTime()),
            cpuPercent,
            used,
            memory.Limit,
            networks.Aggregate(0UL, (sum, n) => sum + n.RxBytes),
            networks.Aggregate(0UL, (sum, n) => sum + n.TxBytes),
            Blk("read"),
            Blk("write"));
    }

    // ---- plumbing ----------------------------------------------------

    /// <summary>
    /// Decodes a multiplexed stream into text tagged stdout or stderr. Each stream has its own
    /// decoder, so a UTF-8 character split across two frames still comes out whole.
    /// </summary>
    private static async IAsyncEnumerable<(string Text, bool IsStdErr)> ReadTextAsync(
        MultiplexedStream stream, [EnumeratorCancellation] CancellationToken ct)
    {
        var buffer = new byte[81920];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        Decoder stdout = Encoding.UTF8.GetDecoder(), stderr = Encoding.UTF8.GetDecoder();
        while (true)
        {
            var read = await stream.ReadOutputAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
            if (read.EOF)
                yield break;
            var isStdErr = read.Target == MultiplexedStream.TargetStream.StandardError;
            var count = (isStdErr ? stderr : stdout).GetChars(buffer, 0, read.Count, chars, 0);
            yield return (new string(chars, 0, count), isStdErr);
        }
    }

    /// <summary>
    /// Turns one of Docker.DotNet's progress-callback streams into an async sequence: the call
    /// runs in the background writing into a channel, its failure ends the sequence with that
    /// exception, and leaving the enumeration cancels the call.
    /// </summary>
    private static async IAsyncEnumerable<T> Bridge<T>(Func<IProgress<T>, CancellationToken, Task> start,
        [EnumeratorCancellation] CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var channel = Channel.CreateUnbounded<T>();
        _ = start(new Reporter<T>(item => channel.Writer.TryWrite(item)), stop.Token).ContinueWith(
            call => channel.Writer.TryComplete(call.IsFaulted ? call.Exception!.GetBaseException() : null),
            TaskScheduler.Default);
        try
        {
            await foreach (var item in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                yield return item;
        }
        finally
        {
            stop.Cancel();
        }
    }

    /// <summary>
    /// Reports on the calling thread, unlike Progress&lt;T&gt;, so every message is handled in
    /// order and before the call that produced it returns.
    /// </summary>
    private sealed class Reporter<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    public void Dispose() => _client.Dispose();
}
