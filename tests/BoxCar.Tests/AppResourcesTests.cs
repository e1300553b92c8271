/*
 * Drives the Images, Volumes and Networks view models against the engine. The objects the tests
 * make carry a boxcar.test label, so Dispose can remove them. Each test creates objects through
 * EngineCli, reconciles the store and builds a row or list view model from the store's items. It
 * then runs a pull, remove or prune and checks the engine's own listing afterwards.
 */
using System.Reactive.Linq;
using BoxCar.App;
using BoxCar.App.ViewModels;

namespace BoxCar.Tests;

/// <summary>The desktop app's Images, Volumes and Networks jobs through their view models, over the engine.</summary>
public sealed class AppResourcesTests : IDisposable
{
    private readonly AppServices _services = new();
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];

    public void Dispose()
    {
        EngineCli.RemoveLabelled($"boxcar.test={_id}");
        _services.Dispose();
    }

    [EngineFact]
    public async Task A_pull_no_registry_serves_reports_the_engines_error_and_keeps_the_reference()
    {
        // Nothing serves localhost port 1, so the pull fails. The reference stays for a retry, and
        // the pulling flag goes off.
        var vm = new ImagesViewModel(_services) { PullReference = "localhost:1/nosuch:1" };
        await vm.PullCommand.Execute();
        Assert.StartsWith("Pull failed: ", vm.PullStatus);
        Assert.Contains("localhost:1", vm.PullStatus);
        Assert.Equal(("localhost:1/nosuch:1", false), (vm.PullReference, vm.IsPulling));
    }

    [EngineFact]
    public async Task An_unused_image_is_removed_and_one_a_container_uses_is_refused()
    {
        var tar = Path.GetTempFileName();
        File.WriteAllBytes(tar, new byte[1024]); // an empty tar: an image of our own, not another tag of busybox
        // The same tar is imported under two names, labelled through -c LABEL so Dispose finds
        // both images.
        foreach (var name in new[] { "free", "held" })
            EngineCli.Docker("import", "-c", $"LABEL boxcar.test={_id}", tar, $"test/{name}-{_id}:1");
        // A created but never started container is enough to hold the image in use.
        EngineCli.Docker("create", "--name", $"held-{_id}", "-l", $"boxcar.test={_id}", $"test/held-{_id}:1", "true");
        await _services.Store.ReconcileAsync();
        ImageRowViewModel Row(string name) =>
            new(_services, _services.Store.Images.Items.Single(i => i.DisplayName == $"test/{name}-{_id}:1"));

        var free = Row("free");
        Assert.False(free.InUse);
        var remove = free.CreateRemoveViewModel();
        await remove.ExecuteAsync();
        Assert.Equal((true, $"Removed image test/free-{_id}:1."), (remove.IsDone, remove.ResultText));
        // Empty output from docker images means the image is gone.
        Assert.Equal("", EngineCli.Docker("images", "-q", $"test/free-{_id}:1"));

        var held = Row("held");
        Assert.True(held.InUse);
        var refused = held.CreateRemoveViewModel();
        // The remove dialog's caution names the container that uses the image.
        Assert.Contains($"held-{_id}", refused.Caution);
        await refused.ExecuteAsync();
        Assert.False(refused.IsDone);
        Assert.StartsWith($"Could not remove image test/held-{_id}:1: ", refused.ErrorText);
    }

    [EngineFact]
    public async Task Pruning_volumes_removes_a_dangling_volume_and_reports_it()
    {
        var volume = EngineCli.Docker("volume", "create", "--label", $"boxcar.test={_id}", $"dangling-{_id}");
        await _services.Store.ReconcileAsync();
        var prune = new VolumesViewModel(_services).CreatePruneViewModel();
        Assert.Contains(prune.Candidates, c => c.Name == volume);

        await prune.ExecuteAsync();
        Assert.True(prune.IsDone);
        // The count is matched loosely, since prune also removes any other dangling volumes on the
        // engine, and "volumes?" accepts one or many.
        Assert.Matches("^Removed [0-9]+ volumes?", prune.ResultText);
        Assert.Equal("", EngineCli.Docker("volume", "ls", "-q", "--filter", $"name={volume}"));
    }

    [EngineFact]
    public async Task A_built_in_network_offers_no_remove_and_the_engine_refuses_it_while_a_user_network_goes()
    {
        EngineCli.Docker("network", "create", "--label", $"boxcar.test={_id}", $"net-{_id}");
        await _services.Store.ReconcileAsync();
        NetworkRowViewModel Row(string name) => new(_services, _services.Store.Networks.Items.Single(n => n.Name == name));

        // The row offers no remove for the built-in bridge. A remove forced anyway is refused by
        // the engine and shows as an error, not as done.
        var bridge = Row("bridge");
        Assert.False(bridge.CanRemove);
        var refused = bridge.CreateRemoveViewModel();
        await refused.ExecuteAsync();
        Assert.Equal((false, true), (refused.IsDone, refused.HasError));

        var user = Row($"net-{_id}");
        Assert.True(user.CanRemove);
        await user.CreateRemoveViewModel().ExecuteAsync();
        // The name filter matches parts of names, so ^ and $ pin it to this network alone. The
        // bridge must still exist afterwards.
        Assert.Equal("", EngineCli.Docker("network", "ls", "-q", "--filter", $"name=^net-{_id}$"));
        Assert.Equal("bridge", EngineCli.Docker("network", "ls", "--format", "{{.Name}}", "--filter", "name=^bridge$"));
    }
}
