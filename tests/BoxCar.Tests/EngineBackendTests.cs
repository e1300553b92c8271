using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using BoxCar.Core;
using BoxCar.Core.Backends;
using BoxCar.Core.Git;
using BoxCar.Core.Models;
using BoxCar.Core.Operations;
using BoxCar.Core.Prerequisites;

namespace BoxCar.Tests;

/// <summary>The docker CLI against the test engine, for what the backend has no verb for (run, create, commit).</summary>
internal static class EngineCli
{
    internal static string Docker(params string[] args)
    {
        var psi = new ProcessStartInfo("docker", args) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["DOCKER_HOST"] = EngineFactAttribute.Host;
        using var docker = Process.Start(psi)!;
        var output = docker.StandardOutput.ReadToEndAsync();
        var error = docker.StandardError.ReadToEnd();
        docker.WaitForExit();
        Assert.True(docker.ExitCode == 0, $"docker {string.Join(' ', args)}: {error}");
        return output.Result.Trim();
    }

    /// <summary>Removes every container, volume, network and image that carries a test's label.</summary>
    internal static void RemoveLabelled(string label)
    {
        foreach (var (kind, list, remove) in new[] { ("container", "-aq", "-f"), ("volume", "-q", "-f"), ("network", "-q", "--"), ("image", "-q", "-f") })
            foreach (var item in Docker(kind, "ls", list, "--filter", $"label={label}").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                Docker(kind, "rm", remove, item);
    }
}

/// <summary>DockerDotNetBackend and EngineOperations against the private dockerd that tests/run.sh starts.</summary>
public sealed class EngineBackendTests : IDisposable
{
    private readonly HeadlessBackend _engine = HeadlessBackend.Create();
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];
    private IDockerBackend Backend => _engine.Backend;
    private EngineOperations Ops => new(Backend);

    /// <summary>A busybox container of this test's own, named name-id; returns its full id.</summary>
    private string Run(string name, params string[] args) => EngineCli.Docker(
        ["run", "-d", "--stop-timeout", "1", "--name", $"{name}-{_id}", "-l", $"boxcar.test={_id}", .. args]);

    public void Dispose()
    {
        EngineCli.RemoveLabelled($"boxcar.test={_id}");
        Backend.Dispose();
    }

    [EngineFact]
    public async Task Lists_carry_name_state_ports_compose_labels_bare_volume_names_and_networks()
    {
        Assert.False(_engine.IsMock);
        EngineCli.Docker("network", "create", "--label", $"boxcar.test={_id}", $"net-{_id}");
        EngineCli.Docker("volume", "create", "--label", $"boxcar.test={_id}", $"vol-{_id}");
        var id = Run("list", "--network", $"net-{_id}", "-v", $"vol-{_id}:/data", "-p", "127.0.0.1::80",
            "-l", $"com.docker.compose.project=proj-{_id}", "-l", "com.docker.compose.service=web", "local/busybox:1", "sleep", "600");

        var c = Assert.Single(await Backend.ListContainersAsync(), c => c.Id == id);
        Assert.Equal(($"list-{_id}", ContainerState.Running, "local/busybox:1"), (c.Name, c.State, c.Image));
        Assert.StartsWith("Up", c.Status);
        Assert.Equal(($"proj-{_id}", "web"), (c.ComposeProject, c.ComposeService));
        Assert.Equal([$"vol-{_id}"], c.Volumes);
        Assert.Equal([$"net-{_id}"], c.Networks);
        var port = Assert.Single(c.Ports);
        Assert.Equal(("127.0.0.1", (ushort)80, "tcp", true), (port.HostIp, port.PrivatePort, port.Protocol, port.IsPublished));
        Assert.Equal([$"{port.PublicPort}:80/tcp"], Assert.Single(await Ops.SummarizeContainersAsync(), s => s.Id == c.ShortId).Ports);
        var project = Assert.Single(await Ops.ListProjectsAsync(), p => p.Name == $"proj-{_id}");
        Assert.Equal(["web"], project.Services);
        Assert.Equal((1, 1), (project.Running, project.Total));

        var image = Assert.Single(await Backend.ListImagesAsync(), i => i.RepoTags.Contains("local/busybox:1"));
        Assert.True(image.Containers >= 1 && image.Size > 0);
        var volume = Assert.Single(await Backend.ListVolumesAsync(), v => v.Name == $"vol-{_id}");
        Assert.Equal("local", volume.Driver);
        Assert.NotNull(volume.Created);
        var network = Assert.Single(await Backend.ListNetworksAsync(), n => n.Name == $"net-{_id}");
        Assert.Equal(("bridge", "local"), (network.Driver, network.Scope));
    }

    [EngineFact]
    public async Task Verbs_change_state_and_inspect_and_the_event_history_show_it()
    {
        var id = Run("verbs", "local/busybox:1", "sleep", "600");
        var name = $"verbs-{_id}";

        Assert.Equal(id, await Ops.StopAsync(name));
        Assert.Equal(ContainerState.Exited, (await Ops.FindAsync(name)).State);
        Assert.Equal(id, await Ops.StartAsync(id[..12]));
        var started = JsonDocument.Parse(await Ops.InspectAsync(name)).RootElement.GetProperty("State");
        Assert.Equal("running", started.GetProperty("Status").GetString());
        await Ops.RestartAsync(name);
        var restarted = JsonDocument.Parse(await Ops.InspectAsync(name)).RootElement;
        Assert.Equal("/" + name, restarted.GetProperty("Name").GetString());
        Assert.NotEqual(started.GetProperty("StartedAt").GetString(), restarted.GetProperty("State").GetProperty("StartedAt").GetString());

        var events = await Ops.RecentEventsAsync(60, name);
        // Busybox's sleep ignores SIGTERM, so each stop ends with the SIGKILL after the 1 s stop timeout.
        Assert.Equal(["create", "start", "kill", "kill", "die", "stop", "start", "kill", "kill", "die", "stop", "start", "restart"],
            events.Where(e => e.Type == "container").Select(e => e.Action));
        Assert.Equal("137", events.First(e => e.Action == "die").ExitCode);
        Assert.All(events, e => Assert.Equal(name, e.Name));

        await Backend.RemoveContainerAsync(id, force: true);
        await Assert.ThrowsAsync<OperationException>(() => Ops.FindAsync(name));
    }

    [EngineFact]
    public async Task Live_events_carry_what_happens_after_the_watch_starts()
    {
        var id = Run("live", "local/busybox:1", "sleep", "600");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var watch = Task.Run(async () =>
        {
            await foreach (var e in Ops.WatchEventsAsync(cts.Token))
                if (e.ActorId == id && e.Action == "die")
                    return e;
            return null;
        });
        await Task.Delay(1000); // the watch's request reaches the engine first
        await Ops.StopAsync(id);

        var died = await watch;
        Assert.Equal(("container", $"live-{_id}", "137"), (died!.Type, died.Attributes["name"], died.Attributes["exitCode"]));
    }

    [EngineFact]
    public async Task Logs_keep_stdout_and_stderr_apart_cut_the_tail_and_follow_new_lines()
    {
        var name = $"logs-{_id}";
        Run("logs", "local/busybox:1", "sh", "-c", "echo out1; echo out2; echo out3; sleep 0.3; echo err1 >&2; echo err2 >&2; sleep 600");
        IReadOnlyList<LogLine> all = [];
        for (var i = 0; i < 50 && all.Count < 5; i++, await Task.Delay(200))
            all = await Ops.RecentLogsAsync(name, 100);

        Assert.Equal(["out1", "out2", "out3"], all.Where(l => !l.IsStdErr).Select(l => l.Text));
        Assert.Equal(["err1", "err2"], all.Where(l => l.IsStdErr).Select(l => l.Text));
        Assert.All(all, l => Assert.NotNull(l.Timestamp));
        Assert.Equal(["out3", "err1", "err2"], (await Ops.RecentLogsAsync(name, 3)).Select(l => l.Text));

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var follow = Ops.LogsAsync(name, 1, follow: true, cts.Token).GetAsyncEnumerator(cts.Token);
        Assert.True(await follow.MoveNextAsync());
        Assert.Equal("err2", follow.Current.Text);
        EngineCli.Docker("exec", name, "sh", "-c", "echo late > /proc/1/fd/1");
        Assert.True(await follow.MoveNextAsync());
        Assert.Equal(("late", false), (follow.Current.Text, follow.Current.IsStdErr));
        await follow.DisposeAsync();
    }

    [EngineFact]
    public async Task Exec_reports_exit_code_output_cap_and_timeout_and_stats_sample_a_running_container()
    {
        var name = $"exec-{_id}";
        Run("exec", "local/busybox:1", "sleep", "600");
        var stack = new StackOperations(Backend, new SettingsStore(), new GitRepoService());

        var failed = await stack.ExecAsync(name, ["sh", "-c", "pwd; echo err >&2; exit 3"], "/tmp", 10);
        Assert.Equal((3, false, false), (failed.ExitCode, failed.TimedOut, failed.Truncated));
        Assert.Equal(["/tmp", "err"], failed.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Order());
        var big = await stack.ExecAsync(name, ["sh", "-c", "yes 0123456789 | head -c 50000"], null, 10);
        Assert.Equal((0, true, StackOperations.MaxOutputChars), (big.ExitCode, big.Truncated, big.Output.Length));
        var slow = await stack.ExecAsync(name, ["sleep", "5"], null, 1);
        Assert.Equal((null, true), (slow.ExitCode, slow.TimedOut));

        var stats = await Ops.StatsAsync(name, 2);
        Assert.Equal(2, stats!.Samples.Count);
        Assert.True(stats.MemLimitMb > 0 && stats.MemUsedMb >= 0 && stats.CpuPercent >= 0);
        await Ops.StopAsync(name);
        Assert.Null(await Ops.StatsAsync(name, 2));
        await Assert.ThrowsAsync<OperationException>(() => stack.ExecAsync(name, ["true"], null, 10));
    }

    [EngineFact]
    public async Task Pull_of_an_unserved_reference_fails_and_image_prune_removes_only_dangling_images()
    {
        var pull = await Assert.ThrowsAnyAsync<Exception>(() =>
            Backend.PullImageAsync($"localhost:1/none-{_id}:1", new Progress<PullProgress>()));
        Assert.Contains("localhost:1", pull.Message);

        var id = Run("prune", "local/busybox:1", "true");
        var dangling = EngineCli.Docker("commit", id);
        var pruned = await Backend.PruneImagesAsync();

        Assert.Contains(dangling[7..19], pruned.Removed);
        var images = await Backend.ListImagesAsync();
        Assert.DoesNotContain(images, i => i.Id == dangling);
        Assert.Contains(images, i => i.RepoTags.Contains("local/busybox:1"));
    }

    [EngineFact]
    public async Task Prerequisites_and_socket_probe_see_the_engine_socket_and_a_missing_one()
    {
        var socket = new DockerEndpoint(new Uri(EngineFactAttribute.Host!), "test engine");
        Assert.Equal(SocketReachability.Reachable, await DockerSocketProbe.ProbeAsync(socket.SocketPath));
        var report = await new LinuxPrerequisiteChecker(socket).ProbeAsync();
        Assert.False(report.IsBlocked);
        Assert.Equal($"answering on {socket.SocketPath}", report.Items[0].Detail);

        var dir = Directory.CreateTempSubdirectory("boxcar-sock").FullName;
        var missing = Path.Combine(dir, "missing.sock");
        Assert.Equal(SocketReachability.Missing, await DockerSocketProbe.ProbeAsync(missing));
        var blocked = await new LinuxPrerequisiteChecker(new DockerEndpoint(new Uri("unix://" + missing), "gone")).ProbeAsync();
        Assert.Equal([LinuxPrerequisiteChecker.DockerEngineId], blocked.Blocking.Select(i => i.Id));

        // A socket file with nobody listening is a stopped service.
        var stale = Path.Combine(dir, "stale.sock");
        using var bound = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        bound.Bind(new UnixDomainSocketEndPoint(stale));
        Assert.Equal(SocketReachability.Refused, await DockerSocketProbe.ProbeAsync(stale));
    }
}
