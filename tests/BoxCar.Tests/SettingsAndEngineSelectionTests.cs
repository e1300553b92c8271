/*
 * Checks how SettingsStore saves and reloads user settings, and how an engine is chosen from mock
 * mode, an environment host, the saved choice and auto-detection. The Host helper builds a
 * DiscoveryHost from a dictionary of variables and a fresh temporary home, so each case sees only
 * the variables it lists. The default store depends on BOXCAR_DATA_DIR, which the test module sets
 * to a scratch folder before any test runs.
 */
using BoxCar.Core;
using BoxCar.Core.Backends;
using BoxCar.Core.Models;

namespace BoxCar.Tests;

public class SettingsAndEngineSelectionTests
{
    [Fact]
    public void Settings_save_under_the_data_dir_and_reload_in_a_new_store()
    {
        var store = new SettingsStore();
        // Without a path, the store uses settings.json under BOXCAR_DATA_DIR.
        Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("BOXCAR_DATA_DIR")!, "settings.json"), store.FilePath);
        Assert.True(store.Update(s => s.StopEngineOnQuit = true));

        // A fresh store reads the value back, which shows that Update wrote it to disk.
        Assert.True(new SettingsStore().Current.StopEngineOnQuit);

        // A blank engine choice reads as the effective one but is saved blank again.
        var path = Path.Combine(Directory.CreateTempSubdirectory("settings").FullName, "settings.json");
        File.WriteAllText(path, """{ "EngineChoice": "" }""");
        var blank = new SettingsStore(path);
        Assert.Equal(EngineSelection.Bundled, blank.Current.EngineChoice);
        Assert.True(blank.Update(s => s.Theme = "Light"));
        // The unrelated Theme update rewrites the file but keeps EngineChoice blank instead of
        // saving Bundled.
        Assert.Contains("\"EngineChoice\": \"\"", File.ReadAllText(path));
    }

    private static DiscoveryHost Host(Dictionary<string, string> env) =>
        new(name => env.GetValueOrDefault(name)!, Directory.CreateTempSubdirectory("home").FullName, EngineLayout.Os.Linux,
            SystemDockerSocket: "/nonexistent/docker.sock");

    [Fact]
    public void Engine_selection_takes_the_mock_then_the_env_host_then_the_saved_choice()
    {
        var settings = new UserSettings();
        EngineSelection.Apply(settings, "unix:///srv/saved.sock");

        // Mock mode wins even though BOXCAR_DOCKER_HOST is also set, and it leaves no endpoint.
        var mock = HeadlessBackend.Create(settings, Host(new() { ["BOXCAR_MOCK"] = "1", ["BOXCAR_DOCKER_HOST"] = "unix:///x.sock" }), () => false);
        Assert.True(mock.IsMock);
        Assert.Equal(EngineKind.Mock, mock.Kind);
        Assert.Null(mock.Endpoint);

        // The environment host beats the saved endpoint and counts as an external engine.
        var env = EngineSelection.Resolve(settings, false, Host(new() { ["BOXCAR_DOCKER_HOST"] = "unix:///run/env.sock" }), () => false);
        Assert.Equal((EngineKind.External, "unix:///run/env.sock"), (env.Kind, env.Endpoint!.Uri.ToString()));

        var saved = EngineSelection.Resolve(settings, false, Host([]), () => false);
        Assert.Equal("unix:///srv/saved.sock", saved.Endpoint!.Uri.ToString());

        // Bundled is not available on Linux, so the choice falls through to auto-detection.
        EngineSelection.Apply(settings, EngineSelection.Bundled);
        // BundledAvailable is false for this Linux host, so Resolve falls back to auto-detection,
        // which yields an external engine here.
        var auto = EngineSelection.Resolve(settings, HeadlessBackend.BundledAvailable(Host([])), Host([]), () => false);
        Assert.Equal(EngineKind.External, auto.Kind);
    }

    [Fact]
    public async Task A_cancelled_start_of_an_external_engine_leaves_it_stopped()
    {
        // A colima CLI that starts nothing, so the engine never answers.
        var bin = Directory.CreateTempSubdirectory("bin").FullName;
        File.WriteAllText(Path.Combine(bin, "colima"), "#!/bin/sh\n");
        File.SetUnixFileMode(Path.Combine(bin, "colima"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // Prepending bin puts the fake script ahead of any real colima; the change lasts for the
        // rest of the test process.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using var host = new ExternalEngineHost(new DockerEndpoint(new Uri($"unix://{bin}/.colima/default/docker.sock"), "colima"));
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        // The socket under bin never appears, so the start can only end through the one-second
        // cancellation. ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.StartAsync(cancel.Token));
        Assert.Equal(EngineStatus.Stopped, host.Status);
    }

    [Fact]
    public void An_endpoint_that_is_not_a_docker_uri_is_refused()
    {
        // Validate returns null for an endpoint it accepts and a message otherwise; a unix URI
        // with an empty path is refused.
        Assert.Null(EngineSelection.Validate("tcp://127.0.0.1:2375"));
        Assert.Contains("not a Docker endpoint", EngineSelection.Validate("foo://x"));
        Assert.Contains("full path", EngineSelection.Validate("unix:///"));
    }
}
