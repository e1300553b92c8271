using System.Reactive.Linq;
using BoxCar.App;
using BoxCar.App.ViewModels;
using BoxCar.Core;
using BoxCar.Core.Models;

namespace BoxCar.Tests;

/// <summary>Stale mode points a second AppServices at a dead socket through the environment, so nothing runs beside it.</summary>
[CollectionDefinition(nameof(AppTrayTests), DisableParallelization = true)]
public sealed class AppTrayCollection;

/// <summary>The tray popover's jobs through its view models, over the real engine.</summary>
[Collection(nameof(AppTrayTests))]
public sealed class AppTrayTests : IDisposable
{
    private readonly AppServices _services = new();
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];
    private readonly List<string> _calls = [];

    public void Dispose()
    {
        EngineCli.RemoveLabelled($"boxcar.test={_id}");
        _services.Dispose();
    }

    private TrayPopoverViewModel Tray(AppServices services) => new(services, new TrayActions(
        section => _calls.Add($"section {section}"), c => _calls.Add($"open {c.Name}"), (c, prompt) => _calls.Add($"debug {c.Name}: {prompt}"),
        (g, action) => _calls.Add($"{action} {g.Name}"), c => _calls.Add($"cleanup {c.Name}"), stop => _calls.Add($"quit {stop}"), () => _calls.Add("close")));

    private string Run(string name, params string[] args) => EngineCli.Docker(
        ["run", "-d", "--stop-timeout", "1", "--name", $"{name}-{_id}", "-l", $"boxcar.test={_id}", .. args, "local/busybox:1", "sleep", "600"]);

    private static async Task Eventually(Func<bool> probe)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(50))
            if (probe()) return;
        throw new TimeoutException("it never happened");
    }

    [EngineFact]
    public async Task Groups_hold_rows_whose_menu_stops_the_container_and_whose_chips_rows_and_prompts_reach_the_app()
    {
        var web = Run("web", "-l", $"com.docker.compose.project=tray-{_id}", "-l", "com.docker.compose.service=web");
        await Eventually(() => _services.Engine.Status == EngineStatus.Running);
        await _services.Store.ReconcileAsync();
        using var tray = Tray(_services);

        var group = tray.Groups.Single(g => g.Name == $"tray-{_id}");
        var row = Assert.Single(group.Rows);
        Assert.Equal(($"web-{_id}", "1/1 running", "Stop", true, false), (row.Name, group.Summary, group.PowerLabel, row.IsStopAvailable, row.IsStartAvailable));
        await row.StopCommand.Execute();
        Assert.StartsWith("exited", EngineCli.Docker("inspect", "-f", "{{.State.Status}}", web));

        tray.OpenSectionCommand.Execute("Images").Subscribe();
        row.OpenCommand.Execute().Subscribe();
        row.DebugCommand.Execute().Subscribe();
        Assert.True(row.IsPromptsOpen);
        row.Prompts[0].PickCommand.Execute().Subscribe();
        Assert.Equal(["section Images", "close", $"open web-{_id}", "close", $"debug web-{_id}: {row.Prompts[0].Text}", "close"], _calls);
        Assert.False(row.IsPromptsOpen);
    }

    [EngineFact]
    public async Task While_the_engine_is_down_the_last_known_rows_stay_with_their_actions_off()
    {
        Run("kept");
        await _services.Store.ReconcileAsync();
        await Eventually(() => File.Exists(AppPaths.StateCacheFile) && File.ReadAllText(AppPaths.StateCacheFile).Contains($"kept-{_id}"));
        var host = EngineFactAttribute.Host;
        Environment.SetEnvironmentVariable("BOXCAR_DOCKER_HOST", $"unix:///tmp/gone-{_id}.sock");
        using var down = new AppServices();
        Environment.SetEnvironmentVariable("BOXCAR_DOCKER_HOST", host);
        down.Store.Start();
        using var tray = Tray(down);

        var row = tray.Groups.SelectMany(g => g.Rows).Single(r => r.Name == $"kept-{_id}");
        Assert.Equal((true, "Docker engine is not running", 0, 0.5), (tray.IsStale, tray.StaleTitle, tray.RunningCount, tray.ListOpacity));
        Assert.Equal((HealthTone.Idle, false, false), (row.Tone, row.IsStartAvailable, row.IsStopAvailable));
    }
}
