using System.Reactive.Linq;
using BoxCar.App;
using BoxCar.App.ViewModels;
using BoxCar.Core;
using BoxCar.Core.Licensing;
using BoxCar.Core.Models;

namespace BoxCar.Tests;

/// <summary>The desktop app's Settings jobs and the Debug-with-AI handoff, over a settings file
/// and licence store of the test's own.</summary>
public sealed class AppSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("settings").FullName;
    private readonly AppServices _services;

    public AppSettingsTests() => _services = new AppServices
    {
        Settings = new SettingsStore(Path.Combine(_dir, "settings.json")),
        License = new LicenseService(new LicenseStateStore(Path.Combine(_dir, "license.json")), new MockLicenseApiClient()),
        AgentsEnabled = true,
    };

    public void Dispose() => _services.Dispose();

    private UserSettings Saved => new SettingsStore(Path.Combine(_dir, "settings.json")).Current;

    [Fact]
    public async Task Toggles_persist_and_a_custom_endpoint_that_is_no_docker_uri_is_refused()
    {
        var vm = new SettingsViewModel(_services);
        vm.StopEngineOnQuit = true;
        vm.McpVerifyTools = true;
        Assert.Equal((true, true), (Saved.StopEngineOnQuit, Saved.McpVerifyTools));

        var choice = vm.EngineChoice!;
        // The background scan rebuilds the options when it ends, so the choice is made after it.
        for (var i = 0; i < 100 && choice.IsScanning; i++) await Task.Delay(50);
        choice.Options.Single(o => o.IsCustom).IsSelected = true;
        choice.CustomEndpoint = "foo://x";
        Assert.Equal("'foo://' is not a Docker endpoint BoxCar can use. Use unix://, npipe:// or tcp://.", choice.CustomEndpointError);
        Assert.NotEqual("foo://x", Saved.EngineChoice);

        choice.CustomEndpoint = "unix:///tmp/elsewhere.sock";
        Assert.Equal(("unix:///tmp/elsewhere.sock", false, true), (Saved.EngineChoice, choice.HasCustomEndpointError, choice.NeedsRelaunch));
    }

    [EngineFact]
    public async Task On_a_machine_that_has_every_prerequisite_the_setup_section_stays_hidden()
    {
        var vm = new SettingsViewModel(_services);
        await _services.Setup.EvaluateAsync();
        Assert.Equal((true, 0), (_services.Setup.Report.Items.Count > 0, _services.Setup.Report.Unmet.Count));
        Assert.False(vm.ShowSetupSection);
    }

    [Fact]
    public async Task A_rescan_clears_its_scanning_flag_on_the_ui_thread()
    {
        var cleared = new TaskCompletionSource<bool>();
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            var choice = new EngineChoiceViewModel(new SettingsStore(Path.Combine(_dir, "choice.json")), bundledAvailable: false, launchChoice: null);
            choice.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(choice.IsScanning) && !choice.IsScanning)
                    cleared.TrySetResult(Avalonia.Threading.Dispatcher.UIThread.CheckAccess());
            };
        });
        Assert.True(await cleared.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task Commercial_starts_the_trial_and_activation_says_why_it_failed()
    {
        var vm = new SettingsViewModel(_services);
        await vm.SwitchToCommercialCommand.Execute();
        Assert.Equal((true, "Commercial trial — 30 days left."), (vm.ShowActivationRow, vm.LicenseStatusText));

        foreach (var (key, said) in new[]
                 {
                     ("  ", "Enter a license key."),
                     ("nope", "That key wasn't recognized — check for typos."),
                     ("DEV-LIMIT", "This key is activated on the maximum number of machines — deactivate one first."),
                     ("DEV-EXPIRED", "This key has expired or been disabled."),
                     ("DEV-NET", "Couldn't reach the license server — check your connection."),
                 })
        {
            vm.LicenseKeyInput = key;
            await vm.ActivateLicenseCommand.Execute();
            Assert.Equal((said, key, false), (vm.LicenseActionStatus, vm.LicenseKeyInput, vm.HasActiveLicense));
        }

        vm.LicenseKeyInput = "DEV-OK";
        await vm.ActivateLicenseCommand.Execute();
        Assert.Equal(("", true, LicenseStatus.Licensed), (vm.LicenseKeyInput, vm.HasActiveLicense, _services.License.Status));
        await vm.DeactivateLicenseCommand.Execute();
        Assert.Equal(("License deactivated on this machine.", false), (vm.LicenseActionStatus, vm.HasActiveLicense));
    }

    [Fact]
    public async Task Debug_with_ai_writes_the_brief_and_opens_the_agent_in_a_terminal_tab()
    {
        var name = "web-" + Guid.NewGuid().ToString("N")[..8];
        var container = new ContainerInfo
        {
            Id = name, Name = name, Image = "local/busybox:1", State = ContainerState.Exited, Status = "Exited (3)",
            Labels = new Dictionary<string, string>
            {
                ["com.docker.compose.project"] = "shop",
                ["com.docker.compose.project.working_dir"] = _dir,
            },
        };
        var terminal = new TerminalViewModel(_services);
        var shown = false;
        await new AgentHandoff(_services, terminal, () => shown = true)
            .DebugContainerAsync(container, [new LogLine("boom: port taken", true, DateTimeOffset.Now)]);

        var brief = Assert.Single(Directory.GetFiles(Path.Combine(AppPaths.Root, "briefs"), $"debug-{name}-*.md"));
        Assert.Contains($"- Name: {name}", File.ReadAllText(brief));
        Assert.Contains("ERR boom: port taken", File.ReadAllText(brief));
        var tab = terminal.ActiveSession;
        Assert.Equal(("shop · Claude Code", _dir, true), (tab.Title, tab.WorkingDirectory, shown));
        Assert.StartsWith("claude 'Debug container '\\''" + name, tab.Tooltip);
    }
}
