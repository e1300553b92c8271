/*
 * Drives the container and first-run view models against a live engine. Each test starts its own
 * busybox containers through EngineCli, reconciles the AppServices store so the store lists them,
 * and builds view models over the store's items. Results are checked in view-model state and again
 * by asking the engine directly. Every container and volume made here carries a boxcar.test label
 * with this instance's id, so Dispose removes just what the instance made. Eventually polls
 * because a grouped or filtered list may not show a change at once.
 */
using System.Reactive.Linq;
using BoxCar.App;
using BoxCar.App.ViewModels;
using BoxCar.Core.Licensing;

namespace BoxCar.Tests;

/// <summary>The desktop app's Containers jobs through its view models, over the engine AppServices picks.</summary>
public sealed class AppContainersTests : IDisposable
{
    private readonly AppServices _services = new();
    /// <summary>
    /// Eight hex characters of a fresh GUID, since "N" format has no dashes. The id goes into the
    /// names and label of what this class creates, so instances running side by side don't collide.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];

    public void Dispose()
    {
        EngineCli.RemoveLabelled($"boxcar.test={_id}");
        _services.Dispose();
    }

    /// <summary>
    /// Extra arguments go before the image, so they are docker run options. With --stop-timeout 1,
    /// stop and restart wait one second rather than the engine's default before the engine kills
    /// sleep. With -d, the output is the new container's id.
    /// </summary>
    private string Run(string name, params string[] args) => EngineCli.Docker(
        ["run", "-d", "--stop-timeout", "1", "--name", $"{name}-{_id}", "-l", $"boxcar.test={_id}", .. args, "local/busybox:1", "sleep", "600"]);

    /// <summary>
    /// Status and start time are read together. A restart leaves the status "running" but changes
    /// StartedAt, which is how the group test tells a restart happened.
    /// </summary>
    private string State(string id) => EngineCli.Docker("inspect", "-f", "{{.State.Status}} {{.State.StartedAt}}", id);

    /// <summary>
    /// A handoff with a fresh terminal and a callback that does nothing.
    /// </summary>
    private AgentHandoff Handoff() => new(_services, new TerminalViewModel(_services), () => { });

    private async Task<ContainerRowViewModel> RowFor(string id)
    {
        // Reconciles first so the store holds the container just started. Single throws if it is
        // still missing.
        await _services.Store.ReconcileAsync();
        return new ContainerRowViewModel(_services, _services.Store.Containers.Items.Single(c => c.Id == id), Handoff());
    }

    /// <summary>
    /// Tries the probe up to 100 times, 50 ms apart (about five seconds), and returns its first
    /// non-null result; the delay runs only after a miss.
    /// </summary>
    private static async Task<T> Eventually<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 100; i++, await Task.Delay(50))
            if (probe() is { } found) return found;
        throw new TimeoutException("the view model never showed it");
    }

    [EngineFact]
    public async Task Containers_group_by_compose_project_filter_by_name_and_restart_as_a_group()
    {
        // The compose labels put this container in project proj-{_id}, which is what the view
        // model groups by. "solo" below has no project label.
        var web = Run("web", "-l", $"com.docker.compose.project=proj-{_id}", "-l", "com.docker.compose.service=web");
        Run("solo");
        await _services.Store.ReconcileAsync();
        var vm = new ContainersViewModel(_services, Handoff());

        var group = await Eventually(() => vm.Groups.FirstOrDefault(g => g.Name == $"proj-{_id}"));
        Assert.Equal(($"web-{_id}", "1/1 running"), (Assert.Single(group.Rows).Info.Name, group.Summary));

        // Filtering by the solo container's name should leave one group, holding only that row.
        vm.Filter = $"solo-{_id}";
        var only = await Eventually(() => vm.Groups.Count == 1 ? vm.Groups[0] : null);
        Assert.Equal($"solo-{_id}", Assert.Single(only.Rows).Info.Name);

        var before = State(web);
        // The group's restart dialog starts with its one container already ticked. Executing it
        // must restart that container, which a changed StartedAt shows.
        var restart = group.CreateActionViewModel(GroupAction.Restart);
        Assert.True(Assert.Single(restart.Items).IsSelected);
        Assert.True(await restart.ExecuteAsync());
        Assert.StartsWith("running", State(web));
        Assert.NotEqual(before, State(web));
    }

    [EngineFact]
    public async Task A_row_stops_and_starts_its_container()
    {
        var id = Run("row");
        var row = await RowFor(id);
        await row.StopCommand.Execute();
        Assert.StartsWith("exited", State(id));

        await row.StartCommand.Execute();
        Assert.StartsWith("running", State(id));
        // After both actions succeed, the row shows no action error and no pending action.
        Assert.Equal((false, null), (row.HasActionError, row.PendingAction));
    }

    [EngineFact]
    public async Task Remove_with_cleanup_takes_the_ticked_volume_and_keeps_the_other()
    {
        // Both volumes are labelled so that Dispose also removes the one the test keeps.
        foreach (var volume in new[] { "drop", "keep" })
            EngineCli.Docker("volume", "create", "--label", $"boxcar.test={_id}", $"{volume}-{_id}");
        var id = Run("clean", "-v", $"drop-{_id}:/a", "-v", $"keep-{_id}:/b");

        var cleanup = (await RowFor(id)).CreateCleanupViewModel();
        // Ticks only the drop volume; the keep volume must survive the removal.
        foreach (var item in cleanup.Items) item.IsSelected = item.Name == $"drop-{_id}";
        Assert.True(await cleanup.ExecuteAsync());

        // Empty ps output for the id means the container itself was removed too.
        Assert.Equal("", EngineCli.Docker("ps", "-aq", "--filter", $"id={id}"));
        Assert.Equal($"keep-{_id}", EngineCli.Docker("volume", "ls", "-q", "--filter", $"label=boxcar.test={_id}"));
    }
}

/// <summary>The first-run usage choice, over a licence store of the test's own.</summary>
public sealed class FirstRunTests
{
    [Fact]
    public async Task Personal_needs_no_licence_commercial_starts_the_trial_and_a_failed_activation_says_why()
    {
        // The licence state file is in a new temporary folder, so each run starts with no saved
        // choice.
        var license = new LicenseService(
            new LicenseStateStore(Path.Combine(Directory.CreateTempSubdirectory("lic").FullName, "license.json")),
            new MockLicenseApiClient());
        var vm = new FirstRunViewModel(license);
        var finished = 0;
        vm.Finished += (_, _) => finished++;

        vm.ChoosePersonal();
        Assert.Equal((UsageMode.Personal, true, LicenseStatus.NotApplicable), (license.State.Mode, license.State.EulaAccepted, license.Status));
        // Each choice raises Finished once, so two choices give a count of 2, and choosing
        // commercial starts the trial.
        vm.ChooseCommercial();
        Assert.Equal((LicenseStatus.TrialActive, 2), (license.Status, finished));

        // The expected message shows the mock client answers this key with a connection failure.
        // Finished stays at 2, so a failed activation does not end the first run.
        vm.LicenseKeyInput = "DEV-NET";
        await vm.ActivateCommand.Execute();
        Assert.Equal(("Couldn't reach the license server — check your connection.", true, 2), (vm.Status, vm.StatusIsError, finished));
    }
}
