using BoxCar.Core;
using BoxCar.Core.Backends;
using BoxCar.Core.Compose;
using BoxCar.Core.Git;
using BoxCar.Core.Models;
using BoxCar.Core.Operations;

namespace BoxCar.Tests;

/// <summary>StackOperations running compose through the docker CLI against the test engine.</summary>
public sealed class ComposeTests : IDisposable
{
    private readonly HeadlessBackend _engine = HeadlessBackend.Create();
    private readonly string _project = "boxcar-compose-" + Guid.NewGuid().ToString("N")[..8];

    public void Dispose()
    {
        EngineCli.RemoveLabelled($"com.docker.compose.project={_project}");
        _engine.Backend.Dispose();
    }

    private async Task<Dictionary<string, ContainerInfo>> ServicesAsync() =>
        (await _engine.Backend.ListContainersAsync()).Where(c => c.ComposeProject == _project)
            .ToDictionary(c => c.ComposeService!);

    [EngineFact]
    public async Task Up_file_then_up_restart_rebuild_and_down_drive_the_project_from_its_repo()
    {
        // Both services stop at once on SIGTERM, so every compose verb stays quick.
        const string Service = "    image: local/busybox:1\n    command: [sh, -c, \"trap 'exit 0' TERM; sleep 600 & wait\"]\n";
        var repo = TestEnvironment.NewGitRepo(("compose.yaml", $"name: {_project}\nservices:\n  web:\n{Service}  worker:\n{Service}"));
        var settings = new SettingsStore(Path.Combine(repo, ".git", "boxcar-settings.json"));
        var root = await new RepoOperations(_engine.Backend, settings, new GitRepoService()).AddManualPathAsync(repo);
        var stack = new StackOperations(_engine.Backend, settings, new GitRepoService());

        var upFile = await stack.UpFileAsync(root, "compose.yaml", build: false, timeoutSeconds: 120);
        Assert.True(upFile.ExitCode == 0, upFile.Output);
        var first = await ServicesAsync();
        Assert.Equal(["web", "worker"], first.Keys.Order());
        Assert.All(first.Values, c => Assert.Equal((ContainerState.Running, root), (c.State, c.ComposeWorkingDir)));

        var ops = new EngineOperations(_engine.Backend);
        await ops.StopAsync(first["worker"].Id);
        var up = await stack.ComposeAsync(_project, ["worker"], ComposeAction.Up, false, 120, 120);
        Assert.True(up.ExitCode == 0, up.Output);
        Assert.Equal(ContainerState.Running, (await ServicesAsync())["worker"].State);

        var restart = await stack.ComposeAsync(_project, [], ComposeAction.Restart, false, 0, 120);
        Assert.True(restart.ExitCode == 0, restart.Output);
        Assert.Equal(["web", "worker"], restart.Services);
        Assert.Contains(await ops.RecentEventsAsync(60, first["web"].Id), e => e.Action == "restart");

        var rebuild = await stack.ComposeAsync(_project, ["web"], ComposeAction.RebuildService, false, 120, 120);
        Assert.True(rebuild.ExitCode == 0, rebuild.Output);
        var rebuilt = await ServicesAsync();
        Assert.NotEqual(first["web"].Id, rebuilt["web"].Id);
        Assert.Equal(first["worker"].Id, rebuilt["worker"].Id);
        Assert.All(rebuilt.Values, c => Assert.Equal(ContainerState.Running, c.State));

        var down = await stack.ComposeAsync(_project, [], ComposeAction.Down, false, 120, 120);
        Assert.True(down.ExitCode == 0, down.Output);
        Assert.Empty(await ServicesAsync());
        await Assert.ThrowsAsync<OperationException>(() => stack.ComposeAsync(_project, [], ComposeAction.Up, false, 120, 120));
    }
}
