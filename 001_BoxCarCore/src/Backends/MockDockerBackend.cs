/*
 * Simulates a Docker engine in memory behind IDockerBackend. The constructor seeds four
 * dictionaries with containers, images, volumes and networks, and queries and mutations read or
 * change them under the shared _gate lock. Mutations wait briefly to mimic engine latency. They
 * then publish a DockerEvent through Emit to every channel registered by an open
 * MonitorEventsAsync enumeration. Each public operation except Dispose consults the FailWith hook
 * first, so tests can make chosen operations fail, and setting the hook can also end live event
 * streams. Logs, stats and exec output come from fixed templates, sine curves and a canned
 * filesystem.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using BoxCar.Core.Legacy;
using BoxCar.Core.Models;

namespace BoxCar.Core.Backends;

public sealed class MockDockerBackend : IDockerBackend, IDisposable
{
    // Fixed epoch (Jul 1 2026) that the seeded timestamps hang off.
    private static readonly DateTimeOffset Epoch =
        new(2026, 7, 1, 9, 0, 0, TimeSpan.Zero);

    // Fault-injection seam: when the lambda returns non-null, the named op
    // throws that exception. Setting it also completes any open
    // MonitorEventsAsync subscriptions with the exception the lambda returns
    // for "MonitorEvents".
    private readonly Lock _gate = new();
    /// <summary>
    /// One unbounded channel per live MonitorEventsAsync enumeration. A channel is added when
    /// enumeration starts and removed in that enumeration's finally block. Writers copy this list
    /// under _gate and write to the copy after releasing the lock.
    /// </summary>
    private readonly List<Channel<DockerEvent>> _eventSubscribers = [];

    public Func<MockOperation, Exception?>? FailWith
    {
        // The getter takes the lock so readers on other threads see a consistent delegate. Callers
        // then invoke the returned lambda outside the lock.
        get { using (_gate.EnterScope()) return _failWith; }
        set
        {
            // Copying the subscribers under the lock and invoking the lambda after releasing it
            // means the lambda never runs while _gate is held.
            Channel<DockerEvent>[] subscribers;
            Exception? firing;
            using (_gate.EnterScope())
            {
                _failWith = value;
                subscribers = [.. _eventSubscribers];
            }
            // The new lambda is invoked once, at assignment time, with the MonitorEvents
            // operation. If it returns an exception, every open stream is completed with it, and
            // its reader rethrows that exception to the enumerating caller. Assigning null leaves
            // the streams open.
            firing = value?.Invoke(new MockOperation("MonitorEvents"));
            if (firing is not null)
                foreach (var channel in subscribers)
                    channel.Writer.TryComplete(firing);
        }
    }
    /// <summary>
    /// Backing field for FailWith; it is read and written only inside _gate.
    /// </summary>
    private Func<MockOperation, Exception?>? _failWith;

    /// <summary>Sticky alternative to the lambda: every op fails with this
    /// exception until cleared back to null.</summary>
    public void FailEverythingWith(Exception? exception) =>
        FailWith = exception is null ? null : _ => exception;

    /// <summary>
    /// Reads the hook through the locked getter and passes both the operation name and its subject
    /// (id, name or reference). This lets a lambda fail one item while others succeed. A null hook
    /// or a null return means the operation proceeds.
    /// </summary>
    private void ThrowIfFailing(string operation, string? subject = null)
    {
        if (FailWith?.Invoke(new MockOperation(operation, subject)) is { } exception)
            throw exception;
    }

    /// <summary>
    /// Seeds the four stores. Containers, images and networks are keyed by Id, and volumes by Name.
    /// These keys are what the Remove and Prune methods look up.
    /// </summary>
    public MockDockerBackend()
    {
        // Seed data: one compose project (shop), a standalone cache,
        // a stopped container, and a restarting one.
        ContainerInfo[] containers =
        [
            Container("a1b2c3d4e5f6a7b8", "shop-web-1", "nginx:1.27", ContainerState.Running,
                compose: ("shop", "web"), ports: [new(null, 80, 8080, "tcp")], networks: ["shop_default"]),
            Container("b2c3d4e5f6a7b8c9", "shop-api-1", "shop/api:dev", ContainerState.Running,
                compose: ("shop", "api"), ports: [new(null, 5000, 5000, "tcp")], networks: ["shop_default"]),
            Container("c3d4e5f6a7b8c9d0", "shop-db-1", "postgres:16", ContainerState.Running,
                compose: ("shop", "db"), ports: [new(null, 5432, null, "tcp")],
                volumes: ["shop_pgdata"], networks: ["shop_default"]),
            Container("d4e5f6a7b8c9d0e1", "redis-cache", "redis:7-alpine", ContainerState.Running,
                ports: [new(null, 6379, 6379, "tcp")], volumes: ["redis_data"], networks: ["bridge"]),
            Container("e5f6a7b8c9d0e1f2", "old-experiment", "ubuntu:24.04", ContainerState.Exited,
                networks: ["bridge"]),
            Container("f6a7b8c9d0e1f2a3", "flaky-worker", "shop/worker:dev", ContainerState.Restarting,
                compose: ("shop", "worker"), networks: ["shop_default"]),
        ];
        // ToDictionary throws on duplicate keys, so every seeded container id must be unique.
        _containers = containers.ToDictionary(c => c.Id);

        ImageInfo[] images =
        [
            Image("sha256:0f1e2d3c4b5a69788766554433221100aabbccddeeff0011223344556677",
                ["nginx:1.27"], 192_000_000, 2),
            Image("sha256:1a2b3c4d5e6f70818899aabbccddeeff00112233445566778899aabbccdd",
                ["postgres:16"], 438_000_000, 1),
            Image("sha256:2b3c4d5e6f708192a3b4c5d6e7f8091a2b3c4d5e6f708192a3b4c5d6e7f8",
                ["redis:7-alpine"], 41_000_000, 1),
            Image("sha256:3c4d5e6f708192a3b4c5d6e7f8091a2b3c4d5e6f708192a3b4c5d6e7f809",
                ["shop/api:dev", "shop/api:latest"], 310_000_000, 1),
            Image("sha256:4d5e6f708192a3b4c5d6e7f8091a2b3c4d5e6f708192a3b4c5d6e7f8091a",
                ["shop/worker:dev"], 305_000_000, 1),
            Image("sha256:5e6f708192a3b4c5d6e7f8091a2b3c4d5e6f708192a3b4c5d6e7f8091a2b",
                ["ubuntu:24.04"], 78_000_000, 1),
            Image("sha256:6f708192a3b4c5d6e7f8091a2b3c4d5e6f708192a3b4c5d6e7f8091a2b3c",
                [], 220_000_000, 0),
        ];
        // Images are keyed by the full sha256 id. PruneImagesAsync matches candidates by ShortId
        // but still removes entries by this key.
        _images = images.ToDictionary(i => i.Id);

        VolumeInfo[] volumes =
        [
            new() { Name = "shop_pgdata", Mountpoint = "/var/lib/docker/volumes/shop_pgdata/_data", Created = Epoch.AddDays(-30) },
            new() { Name = "redis_data", Mountpoint = "/var/lib/docker/volumes/redis_data/_data", Created = Epoch.AddDays(-12) },
            new() { Name = "buildcache", Mountpoint = "/var/lib/docker/volumes/buildcache/_data", Created = Epoch.AddDays(-2) },
        ];
        // Volumes are keyed by Name, so RemoveVolumeAsync and PruneVolumesAsync take names rather
        // than ids.
        _volumes = volumes.ToDictionary(v => v.Name);

        NetworkInfo[] networks =
        [
            new() { Id = "net-bridge-000001", Name = "bridge", Driver = "bridge", Created = Epoch.AddDays(-60) },
            new() { Id = "net-host-00000002", Name = "host", Driver = "host", Created = Epoch.AddDays(-60) },
            new() { Id = "net-none-00000003", Name = "none", Driver = "null", Created = Epoch.AddDays(-60) },
            new() { Id = "net-shop-00000004", Name = "shop_default", Driver = "bridge", Created = Epoch.AddDays(-30) },
        ];
        // Networks are keyed by Id, not Name. PruneNetworksAsync therefore maps the names it
        // selects back to ids before removing them.
        _networks = networks.ToDictionary(n => n.Id);
    }

    /// <summary>
    /// Each field is assigned only in the constructor. Later changes go to the dictionary contents,
    /// always inside _gate.
    /// </summary>
    private readonly Dictionary<string, ContainerInfo> _containers;
    private readonly Dictionary<string, ImageInfo> _images;
    private readonly Dictionary<string, VolumeInfo> _volumes;
    private readonly Dictionary<string, NetworkInfo> _networks;

    /// <summary>
    /// Builds one seed container. Null ports, volumes or networks become empty lists, and every
    /// container gets the same Created time, five days before Epoch.
    /// </summary>
    private static ContainerInfo Container(
        string id, string name, string image, ContainerState state,
        (string Project, string Service)? compose = null,
        IReadOnlyList<PortMapping>? ports = null, IReadOnlyList<string>? volumes = null,
        IReadOnlyList<string>? networks = null)
    {
        var labels = new Dictionary<string, string>();
        // Only containers given a compose tuple receive the three compose labels; the others get
        // an empty label map.
        if (compose is { } c)
        {
            labels["com.docker.compose.project"] = c.Project;
            labels["com.docker.compose.service"] = c.Service;
            // The working directory is read once per compose container at construction. It falls
            // back to the process's current directory when the variable is unset.
            labels["com.docker.compose.project.working_dir"] =
                LegacyEnv.Get("MOCK_REPO_DIR") ?? Environment.CurrentDirectory;
        }
        // Status text is chosen from the state. Any state other than Running, Exited or Restarting
        // falls back to the enum name.
        return new ContainerInfo
        {
            Id = id,
            Name = name,
            Image = image,
            State = state,
            Status = state switch
            {
                ContainerState.Running => "Up 3 hours",
                ContainerState.Exited => "Exited (0) 2 days ago",
                ContainerState.Restarting => "Restarting (1) 12 seconds ago",
                _ => state.ToString(),
            },
            Created = Epoch.AddDays(-5),
            Ports = ports ?? [],
            Labels = labels,
            Volumes = volumes ?? [],
            Networks = networks ?? [],
        };
    }

    /// <summary>
    /// Builds one seed image. The containers count is stored as given and is not derived from the
    /// container list.
    /// </summary>
    private static ImageInfo Image(string id, string[] tags, long size, long containers) =>
        new()
        {
            Id = id,
            RepoTags = tags,
            Created = Epoch.AddDays(-20),
            Size = size,
            Containers = containers,
        };

    // ---- query side --------------------------------------------------

    public Task<bool> PingAsync(CancellationToken ct = default) =>
        Task.FromResult(FailWith?.Invoke(new MockOperation("Ping")) is null);

    /// <summary>
    /// Fails through the hook before taking the lock, so an injected failure never touches the
    /// store.
    /// </summary>
    public Task<IReadOnlyList<ContainerInfo>> ListContainersAsync(CancellationToken ct = default)
    {
        ThrowIfFailing("ListContainers");
        // The collection expression copies the values into a new collection while the lock is
        // held. The caller can enumerate it later without seeing subsequent mutations.
        lock (_gate) return Task.FromResult<IReadOnlyList<ContainerInfo>>([.. _containers.Values]);
    }

    public Task<IReadOnlyList<ImageInfo>> ListImagesAsync(CancellationToken ct = default)
    {
        ThrowIfFailing("ListImages");
        lock (_gate) return Task.FromResult<IReadOnlyList<ImageInfo>>([.. _images.Values]);
    }

    public Task<IReadOnlyList<VolumeInfo>> ListVolumesAsync(CancellationToken ct = default)
    {
        ThrowIfFailing("ListVolumes");
        lock (_gate) return Task.FromResult<IReadOnlyList<VolumeInfo>>([.. _volumes.Values]);
    }

    public Task<IReadOnlyList<NetworkInfo>> ListNetworksAsync(CancellationToken ct = default)
    {
        ThrowIfFailing("ListNetworks");
        lock (_gate) return Task.FromResult<IReadOnlyList<NetworkInfo>>([.. _networks.Values]);
    }

    // ---- container mutations -----------------------------------------

    private async Task MutateContainerAsync(string operation, string id, ContainerState newState, string action, string status, CancellationToken ct)
    {
        // The injected failure is checked before the delay, so a failing call neither waits nor
        // changes state.
        ThrowIfFailing(operation, id);
        // Real engines take a beat to move states; reproduce that. A cancel during it changes nothing.
        await Task.Delay(300, ct);
        // An unknown id changes nothing here, yet the event below is still emitted for it.
        lock (_gate)
        {
            if (_containers.TryGetValue(id, out var c))
                _containers[id] = c with { State = newState, Status = status };
        }
        // Emitted after the lock is released, because Emit takes _gate itself to copy the
        // subscriber list.
        Emit("container", action, id);
    }

    public Task StartContainerAsync(string id, CancellationToken ct = default) =>
        MutateContainerAsync("StartContainer", id, ContainerState.Running, "start", "Up 1 second", ct);

    /// <summary>
    /// Stopping moves the container to Exited and reports the action as "die".
    /// </summary>
    public Task StopContainerAsync(string id, CancellationToken ct = default) =>
        MutateContainerAsync("StopContainer", id, ContainerState.Exited, "die", "Exited (0) 1 second ago", ct);

    /// <summary>
    /// Restart goes straight to Running with no intermediate state, and emits a single "restart"
    /// event.
    /// </summary>
    public Task RestartContainerAsync(string id, CancellationToken ct = default) =>
        MutateContainerAsync("RestartContainer", id, ContainerState.Running, "restart", "Up 1 second", ct);

    public async Task RemoveContainerAsync(string id, bool force, CancellationToken ct = default)
    {
        // Removal waits 200 ms. Removing an unknown id is a silent no-op on the dictionary, but
        // the destroy event still fires.
        ThrowIfFailing("RemoveContainer", id);
        await Task.Delay(200, ct);
        lock (_gate)
            _containers.Remove(id);
        Emit("container", "destroy", id);
    }

    public Task<string> InspectContainerAsync(string id, CancellationToken ct = default)
    {
        // Only the hook can make this call throw; an unknown id is answered below.
        ThrowIfFailing("InspectContainer", id);
        ContainerInfo? c;
        lock (_gate)
            _containers.TryGetValue(id, out c);
        // An unknown id yields an empty JSON object instead of an error.
        if (c is null)
            return Task.FromResult("{}");

        // The $$ raw string keeps single braces as literal JSON, and doubled braces interpolate. A
        // Running container shows "running" as Status. StartedAt is Epoch in round-trip "O"
        // format, while Env, Labels and the network block are identical for every container.
        return Task.FromResult($$"""
        {
          "Id": "{{c.Id}}",
          "Name": "/{{c.Name}}",
          "Image": "{{c.Image}}",
          "State": {
            "Status": "{{c.State.ToString().ToLowerInvariant()}}",
            "Running": {{(c.IsRunning ? "true" : "false")}},
            "StartedAt": "{{Epoch:O}}"
          },
          "Config": {
            "Env": ["PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin"],
            "Labels": { "mock": "true" }
          },
          "NetworkSettings": { "Networks": { "shop_default": { "IPAddress": "172.20.0.4" } } }
        }
        """);
    }

    // ---- images ------------------------------------------------------

    public async Task PullImageAsync(string reference, IProgress<PullProgress>? progress, CancellationToken ct = default)
    {
        // The hook runs before any progress is reported, so a failing pull reports nothing.
        ThrowIfFailing("PullImage", reference);
        // Eleven reports, about 200 ms apart: Current rises 0, 5,000,000, … 50,000,000 of a
        // 50,000,000 Total. The last report says "Pull complete".
        for (var i = 0; i <= 10; i++)
        {
            await Task.Delay(200, ct);
            progress?.Report(new PullProgress(
                i < 10 ? "Downloading" : "Pull complete", "layer1",
                Current: 50_000_000L * i / 10, Total: 50_000_000L));
        }
        // "sha256:" (7 chars) plus two 32-digit N-format GUIDs gives exactly 71 characters, so the
        // slice keeps the whole string.
        var id = $"sha256:{Guid.NewGuid():N}{Guid.NewGuid():N}"[..71];
        lock (_gate)
        {
            // A reference without ':' gets ":latest" appended ("redis" becomes "redis:latest");
            // any reference already containing ':' is stored as given.
            _images[id] = new ImageInfo
            {
                Id = id,
                RepoTags = [reference.Contains(':') ? reference : reference + ":latest"],
                Created = DateTimeOffset.UtcNow,
                Size = 50_000_000,
            };
        }
        Emit("image", "pull", id);
    }

    public async Task RemoveImageAsync(string id, bool force, CancellationToken ct = default)
    {
        // Same shape as the other removals: check the hook, wait 150 ms, remove by key, then emit
        // after the lock. Unknown keys still produce an event.
        ThrowIfFailing("RemoveImage", id);
        await Task.Delay(150, ct);
        lock (_gate) _images.Remove(id);
        Emit("image", "delete", id);
    }

    public async Task RemoveVolumeAsync(string name, CancellationToken ct = default)
    {
        ThrowIfFailing("RemoveVolume", name);
        await Task.Delay(150, ct);
        lock (_gate) _volumes.Remove(name);
        Emit("volume", "destroy", name);
    }

    public async Task RemoveNetworkAsync(string id, CancellationToken ct = default)
    {
        ThrowIfFailing("RemoveNetwork", id);
        await Task.Delay(150, ct);
        lock (_gate) _networks.Remove(id);
        Emit("network", "destroy", id);
    }

    // ---- prune -------------------------------------------------------

    public async Task<PruneResult> PruneContainersAsync(CancellationToken ct = default)
    {
        // With the seed data, only old-experiment is Exited, so a first prune removes that one
        // container.
        ThrowIfFailing("PruneContainers");
        await Task.Delay(300, ct);
        List<string> removed;
        lock (_gate)
        {
            // The ids are collected into a list before removal, because a dictionary cannot be
            // modified while its Values are being enumerated.
            removed = _containers.Values.Where(c => c.State == ContainerState.Exited)
                .Select(c => c.Id).ToList();
            foreach (var id in removed)
                _containers.Remove(id);
        }
        foreach (var id in removed)
            Emit("container", "destroy", id);
        // The second value is reported as zero here, whereas image pruning sums the removed sizes.
        return new PruneResult(removed, 0);
    }

    public async Task<PruneResult> PruneImagesAsync(CancellationToken ct = default)
    {
        ThrowIfFailing("PruneImages");
        await Task.Delay(300, ct);
        ImageInfo[] removed;
        lock (_gate)
        {
            // Which images qualify is decided by PrunePreview. It is given the current containers
            // and images, with empty volume and network arrays.
            var preview = PrunePreview.For(PruneKind.Images,
                _containers.Values.ToArray(), _images.Values.ToArray(), [], []);
            // Preview entries are matched to images by ordinal comparison of their Name against
            // each image's ShortId.
            var doomed = preview.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
            removed = [.. _images.Values.Where(i => doomed.Contains(i.ShortId))];
            foreach (var i in removed)
                _images.Remove(i.Id);
        }
        foreach (var i in removed)
            Emit("image", "delete", i.Id);
        // Math.Max clamps any negative size to zero before summing, and the total is cast to
        // ulong. Removing only the 220,000,000-byte image would report 220,000,000.
        return new PruneResult(removed.Select(i => i.ShortId).ToList(),
            (ulong)removed.Sum(i => Math.Max(i.Size, 0)));
    }

    public async Task<PruneResult> PruneVolumesAsync(CancellationToken ct = default)
    {
        ThrowIfFailing("PruneVolumes");
        await Task.Delay(300, ct);
        List<string> removed;
        lock (_gate)
        {
            // Here the preview names are used directly as volume keys, since volumes are keyed by
            // name.
            removed = PrunePreview.For(PruneKind.Volumes,
                _containers.Values.ToArray(), [], _volumes.Values.ToArray(), [])
                .Select(c => c.Name).ToList();
            foreach (var name in removed)
                _volumes.Remove(name);
        }
        foreach (var name in removed)
            Emit("volume", "destroy", name);
        // A fixed 128 MiB is reported per removed volume: two volumes give 2 × 134,217,728 =
        // 268,435,456 bytes.
        return new PruneResult(removed, (ulong)removed.Count * 128 * 1024 * 1024);
    }

    public async Task<PruneResult> PruneNetworksAsync(CancellationToken ct = default)
    {
        ThrowIfFailing("PruneNetworks");
        await Task.Delay(300, ct);
        List<NetworkInfo> removed;
        lock (_gate)
        {
            var preview = PrunePreview.For(PruneKind.Networks,
                _containers.Values.ToArray(), [], [], _networks.Values.ToArray());
            var doomed = preview.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
            // Names chosen by the preview are translated back to NetworkInfo entries, so removal
            // can use the Id key.
            removed = [.. _networks.Values.Where(n => doomed.Contains(n.Name))];
            foreach (var n in removed)
                _networks.Remove(n.Id);
        }
        foreach (var n in removed)
            Emit("network", "destroy", n.Id);
        // Removed networks are reported by name, although their events carry ids.
        return new PruneResult(removed.Select(n => n.Name).ToList(), 0);
    }

    // ---- events / exec -----------------------------------------------

    private void Emit(string type, string action, string actorId)
    {
        // The subscriber list is copied under the lock, so channel writes happen without holding
        // _gate.
        Channel<DockerEvent>[] subscribers;
        lock (_gate)
            subscribers = [.. _eventSubscribers];
        // Every event gets a fresh empty attribute map and the current UTC time.
        var evt = new DockerEvent(type, action, actorId, new Dictionary<string, string>(), DateTimeOffset.UtcNow);
        // TryWrite on an unbounded channel fails only once the channel is completed, and such
        // writes are dropped silently.
        foreach (var channel in subscribers)
            channel.Writer.TryWrite(evt);
    }

    /// <summary>Event history. The mock keeps no event log, so the query
    /// always yields an empty list.</summary>
    public Task<IReadOnlyList<DockerEvent>> GetEventsAsync(DateTimeOffset since, DateTimeOffset until, CancellationToken ct = default)
    {
        // The hook still applies, so this can throw even though no history is kept.
        ThrowIfFailing("GetEvents");
        return Task.FromResult<IReadOnlyList<DockerEvent>>([]);
    }

    public Task<ExecResult> ExecAsync(string id, IReadOnlyList<string> command,
        string? workingDir, TimeSpan timeout, int maxOutputChars, CancellationToken ct = default)
    {
        ThrowIfFailing("Exec", id);
        lock (_gate)
        {
            // A missing or non-running container is reported through the result, with a null exit
            // code and a message, rather than by throwing.
            if (!_containers.TryGetValue(id, out var c))
                return Task.FromResult(new ExecResult(null, $"no such container: {id}", false, false));
            if (c.State != ContainerState.Running)
                return Task.FromResult(new ExecResult(null, $"container is {c.State}", false, false));
        }

        // The canned filesystem is tried first; when it returns true, fsResult has been set.
        if (MockFileSystem.TryHandle(command, out var fsResult))
            return Task.FromResult(fsResult!);

        // Anything else is echoed back with exit code 0.
        return Task.FromResult(new ExecResult(0,
            "(mock) ran: " + string.Join(' ', command) + "\n", false, false));
    }

    // ---- streams -----------------------------------------------------

    public async IAsyncEnumerable<DockerEvent> MonitorEventsAsync(
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // In an async iterator this check runs when enumeration begins, not when the method is
        // called.
        ThrowIfFailing("MonitorEvents");
        // Unbounded, so Emit never blocks on a slow reader.
        var channel = Channel.CreateUnbounded<DockerEvent>();
        // The channel is registered before the ticker starts, so the ticker's first event reaches
        // this subscriber.
        lock (_gate)
            _eventSubscribers.Add(channel);

        // Background ticker: every 20 s flip the seed "flaky-worker"
        // container Running<->Restarting and emit the matching event so the
        // events panel has something to show without polling. It lives as long as this
        // subscription: the finally below cancels it.
        using var ticker = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var tickerToken = ticker.Token;
        // Fire-and-forget: each subscription starts its own ticker with its own toggle.
        _ = Task.Run(async () =>
        {
            const string flaky = "f6a7b8c9d0e1f2a3";
            // up starts false. The first tick, after 20 s, sets Running and emits "start"; the
            // next sets Restarting and emits "die"; and so on.
            var up = false;
            while (!tickerToken.IsCancellationRequested)
            {
                // On cancellation the delay throws, which ends the task.
                await Task.Delay(TimeSpan.FromSeconds(20), tickerToken);

                lock (_gate)
                {
                    // If the flaky container has been removed or pruned, the ticker stops for
                    // good.
                    if (!_containers.TryGetValue(flaky, out var c))
                        return;
                    up = !up;
                    _containers[flaky] = c with
                    {
                        State = up ? ContainerState.Running : ContainerState.Restarting,
                        Status = up ? "Up 1 second" : "Restarting (1) 1 second ago",
                    };
                }
                Emit("container", up ? "start" : "die", flaky);
            }
        }, tickerToken);

        try
        {
            // ReadAllAsync ends with OperationCanceledException on cancel, or rethrows the
            // exception the channel was completed with by the FailWith setter.
            await foreach (var evt in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                yield return evt;
        }
        finally
        {
            // This runs on cancellation, on fault completion, or when the caller stops
            // enumerating, so later Emit calls no longer write to this channel and the ticker stops.
            ticker.Cancel();
            // Unregistering under the lock stops later Emit snapshots from including this channel.
            lock (_gate)
                _eventSubscribers.Remove(channel);
        }
    }

    public async IAsyncEnumerable<LogLine> StreamLogsAsync(string id, bool follow, string tail = "500",
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        ThrowIfFailing("StreamLogs", id);
        // The first character of the id seeds template choice; an empty id uses 'a'.
        var seed = id.Length > 0 ? id[0] : 'a';

        for (var i = 0; i < 40; i++)
        {
            yield return new LogLine(
                $"[{Epoch.AddSeconds(i):HH:mm:ss}] {LogTemplates[(i + seed) % LogTemplates.Length]}",
                (i + seed) % 11 == 0);
        }

        // Without follow, the stream ends after the backlog.
        if (!follow)
            yield break;

        // Follow mode: keep emitting a line every 800 ms until canceled.
        var tick = 40;
        // Live lines use the current local time, and the tick counter continues from 40 so the
        // template sequence carries on.
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(800, ct);
            yield return new LogLine(
                $"[{DateTimeOffset.Now:HH:mm:ss}] {LogTemplates[(tick + seed) % LogTemplates.Length]}",
                (tick + seed) % 11 == 0);
            tick++;
        }
    }

    /// <summary>
    /// Seven templates; the INFO, WARN and ERROR lines carry ANSI color escape sequences.
    /// </summary>
    private static readonly string[] LogTemplates =
    [
        "GET /api/products 200 12ms",
        "GET /api/cart 200 4ms",
        "POST /api/checkout 201 88ms",
        "\x1b[32mINFO\x1b[0m  worker heartbeat ok",
        "\x1b[33mWARN\x1b[0m  cache miss for key session:41",
        "\x1b[31mERROR\x1b[0m upstream timeout after 5000ms (retrying)",
        "GET /healthz 200 1ms",
    ];

    /// <summary>Canned filesystem behind exec: answers `ls -lA` and
    /// `head -c` against a seeded set of listings and files. Any exec
    /// command it doesn't model falls through to the "(mock) ran:" echo.</summary>
    private static class MockFileSystem
    {
        /// <summary>
        /// Directory listings keyed by normalized absolute path. Any path not present makes ls
        /// fail.
        /// </summary>
        private static readonly Dictionary<string, string> Listings = new()
        {
            ["/"] =
                """
                total 28
                drwxr-xr-x    1 root     root          4096 Aug 12 07:41 app
                drwxr-xr-x    2 root     root          4096 Jul  3 09:12 bin
                drwxr-xr-x    1 root     root          4096 Aug 12 07:41 etc
                lrwxrwxrwx    1 root     root             7 Jul  3 09:12 lib -> usr/lib
                drwxrwxrwt    2 root     root          4096 Aug 12 07:44 tmp
                drwxr-xr-x    5 root     root          4096 Jul  3 09:12 usr
                drwxr-xr-x    5 root     root          4096 Jul  3 09:12 var
                -rwxr-xr-x    1 root     root           648 Aug 12 07:41 entrypoint.sh
                """ + "\n",
            ["/app"] =
                """
                total 96
                drwxr-xr-x  214 node     node          4096 Aug 12 07:41 node_modules
                drwxr-xr-x    4 node     node          4096 Aug 12 07:41 src
                -rw-r--r--    1 node     node           412 Aug 12 07:41 .env
                -rw-r--r--    1 node     node         64821 Aug 12 07:41 package-lock.json
                -rw-r--r--    1 node     node           738 Aug 12 07:41 package.json
                -rw-r--r--    1 node     node          2140 Aug 12 07:41 server.js
                """ + "\n",
            ["/app/src"] =
                """
                total 16
                -rw-r--r--    1 node     node          1284 Aug 12 07:41 routes.js
                -rw-r--r--    1 node     node           902 Aug 12 07:41 db.js
                """ + "\n",
            ["/etc"] =
                """
                total 12
                -rw-r--r--    1 root     root            13 Aug 12 07:41 hostname
                -rw-r--r--    1 root     root           174 Aug 12 07:41 hosts
                -rw-r--r--    1 root     root          1136 Jul  3 09:12 passwd
                """ + "\n",
            ["/tmp"] = "total 0\n",
        };

        /// <summary>
        /// File contents keyed by normalized path for head -c.
        /// </summary>
        private static readonly Dictionary<string, string> Files = new()
        {
            ["/app/package.json"] =
                """
                {
                  "name": "shop-api",
                  "version": "2.4.1",
                  "main": "server.js",
                  "scripts": {
                    "start": "node server.js"
                  }
                }
                """ + "\n",
            ["/app/.env"] =
                """
                NODE_ENV=development
                PORT=5000
                DATABASE_URL=postgres://db:5432/shop
                """ + "\n",
            ["/etc/hostname"] = "shop-api-1\n",
            ["/etc/hosts"] =
                """
                127.0.0.1	localhost
                172.18.0.4	shop-api-1
                """ + "\n",
        };

        /// <summary>
        /// Recognizes only the three-part form /bin/sh -c script. Anything else returns false so
        /// the caller falls back to the echo.
        /// </summary>
        public static bool TryHandle(IReadOnlyList<string> command, out ExecResult? result)
        {
            result = null;
            if (command.Count != 3 || command[0] != "/bin/sh" || command[1] != "-c")
                return false;
            var script = command[2];

            if (script.StartsWith("ls -lA ", StringComparison.Ordinal))
            {
                // Everything after "ls -lA " is the path. It is unquoted first and then normalized
                // for lookup, while the error message shows it as given.
                var path = Unquote(script["ls -lA ".Length..]);
                result = Listings.TryGetValue(Normalize(path), out var listing)
                    ? new ExecResult(0, listing, false, false)
                    : new ExecResult(1, $"ls: {path}: No such file or directory\n", false, false);
                return true;
            }

            if (script.StartsWith("head -c ", StringComparison.Ordinal))
            {
                // For "head -c 65536 '/app/.env'", rest is "65536 '/app/.env'", the space is at
                // index 5, and the path is "/app/.env".
                var rest = script["head -c ".Length..];
                var space = rest.IndexOf(' ');
                // A head command with nothing after the count is not handled here and falls
                // through to the echo.
                if (space < 0)
                    return false;
                var path = Unquote(rest[(space + 1)..]);
                // The whole canned file is returned. A missing file still exits 0, with a
                // placeholder line.
                result = Files.TryGetValue(Normalize(path), out var content)
                    ? new ExecResult(0, content, false, false)
                    : new ExecResult(0, $"(mock) no canned contents for {path}\n", false, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Strips trailing slashes except from a single-character path, so "/app/" becomes "/app"
        /// while "/" stays "/".
        /// </summary>
        private static string Normalize(string path) =>
            path.Length <= 1 ? path : path.TrimEnd('/');

        /// <summary>
        /// Removes one pair of surrounding single quotes and turns the shell escape '\'' back into
        /// a quote, so "'/it'\''s'" becomes "/it's". Unquoted input is only trimmed.
        /// </summary>
        private static string Unquote(string value)
        {
            var v = value.Trim();
            if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'')
                v = v[1..^1].Replace("'\\''", "'");
            return v;
        }
    }

    public async IAsyncEnumerable<StatsSample> StreamStatsAsync(string id,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        ThrowIfFailing("StreamStats", id);
        // The first character of the id seeds the curves; an empty id uses 'a'.
        var seed = id.Length > 0 ? id[0] : 'a';
        // Per-id offset (0..6) so different containers draw visibly
        // different curves. Deterministic in the id, so replays stay stable.
        var t = seed % 7;
        var tick = 0;
        // The network and block I/O counters are cumulative, so each sample reports running
        // totals, not per-second rates.
        ulong netRx = 0, netTx = 0, blkRead = 0, blkWrite = 0;
        while (!ct.IsCancellationRequested)
        {
            // For seed 'a', t = 97 % 7 = 6, and the first sample gives 12 + 10·sin(5) + 6 ≈ 8.41
            // percent.
            var cpuPercent = 12.0 + 10.0 * Math.Sin((tick + t * 5) / 6.0) + t;
            // Memory swings between 7% and 17% of the fixed 4 GiB limit, about 300,647,710 to
            // 730,144,440 bytes.
            var memPercent = 0.12 + 0.05 * Math.Sin((tick + t * 3) / 9.0);
            netRx += (ulong)(40_000 + 30_000 * (1 + Math.Sin((tick + t * 4) / 5.0)));   // 40–100 KB/s
            netTx += (ulong)(9_000 + 7_000 * (1 + Math.Sin((tick + t * 6) / 7.0)));    // 9–23 KB/s
            // Clamping the sine at zero adds nothing for half of each cycle, which makes reads
            // come in bursts.
            blkRead += (ulong)(120_000.0 * Math.Max(0, Math.Sin((tick + t) / 11.0)));  // bursty
            blkWrite += (ulong)(20_000 + 90_000 * Math.Max(0, Math.Sin((tick + t * 2) / 8.0)));
            yield return new StatsSample(
                DateTimeOffset.UtcNow,
                Math.Max(0, cpuPercent),
                (ulong)(memPercent * 4_294_967_296.0),
                4_294_967_296UL,
                netRx, netTx, blkRead, blkWrite);
            // The first sample is yielded immediately, and later ones about one second apart until
            // cancellation.
            tick++;
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }

    /// <summary>
    /// Nothing to release here: each event subscription cleans up in its own finally block.
    /// </summary>
    public void Dispose() { }
}
