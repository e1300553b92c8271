/*
 * Top-level state for the main window. It builds one view model per section plus the agent
 * handoff, wires repository and agent callbacks that switch to the Terminal section, and maps
 * SelectedSectionName onto CurrentSection and one active flag per sidebar entry. Engine status,
 * store liveness and license changes arrive as events and are posted to the UI thread before bound
 * properties change. The theme toggle applies the variant to the running application and saves it
 * in settings.
 */
using System.Reactive;
using Avalonia;
using Avalonia.Styling;
using BoxCar.Core.Git;
using Avalonia.Threading;
using BoxCar.Core;
using BoxCar.Core.Licensing;
using BoxCar.Core.Models;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

public sealed class MainWindowViewModel : ViewModelBase
{
    private readonly AppServices _services;
    /// <summary>
    /// Only changed through SelectedSectionName's setter, which keeps the shown section paired with
    /// the selected name.
    /// </summary>
    private ViewModelBase _currentSection;
    private string _selectedSectionName = "Containers";
    private string _engineStatusText = "";
    private string _engineStatusClass = "";
    private bool _isReconciling;
    private bool _nagDismissed;

    public ContainersViewModel Containers { get; }
    public ImagesViewModel Images { get; }
    public VolumesViewModel Volumes { get; }
    public NetworksViewModel Networks { get; }
    public ReposViewModel Repos { get; }
    public ServicesViewModel Services { get; }
    public TerminalViewModel Terminal { get; }
    public SettingsViewModel Settings { get; }
    public AgentHandoff Handoff { get; }

    /// <summary>The Docker sidebar group starts expanded.</summary>
    private bool _isDockerExpanded = true;
    private bool _isDarkTheme;

    public MainWindowViewModel(AppServices services)
    {
        _services = services;
        Images = new ImagesViewModel(services);
        Volumes = new VolumesViewModel(services);
        Networks = new NetworksViewModel(services);
        Terminal = new TerminalViewModel(services);
        Services = new ServicesViewModel(services, null, null);
        // Handoff is built before Containers, which takes it; its callback switches to the
        // Terminal section.
        Handoff = new AgentHandoff(services, Terminal, () => SelectedSectionName = "Terminal");
        Containers = new ContainersViewModel(services, Handoff);
        // Both opening a repository and opening its agent show the Terminal section.
        Repos = new ReposViewModel(services,
            (path, name) =>
            {
                Terminal.OpenRepo(path, name);
                SelectedSectionName = "Terminal";
            },
            (path, name) =>
            {
                // With agents disabled the request is ignored and the section stays as it is.
                if (!services.AgentsEnabled) return;
                // The agent opened here is the default one.
                var agent = AgentCatalog.Resolve(services.Settings.Current.DefaultAgent);
                Terminal.OpenAgent(path, name, agent.Id, agent.DisplayName, agent.Command);
                SelectedSectionName = "Terminal";
            },
            (repo, linked) =>
            {
                Handoff.DebugRepoAsync(repo, linked);
            },
            null);
        // Assigned after Repos exists, since the lambda reads Repos whenever Terminal calls it.
        Terminal.RepoSource = () => Repos.ConnectedRepos();
        Settings = new SettingsViewModel(services);
        // Set on the field rather than through SelectedSectionName, so no notifications or section
        // activation run during construction.
        _currentSection = Containers;
        // Any stored theme other than "Light" counts as dark; writing the field skips the setter,
        // which would re-apply the theme and save settings.
        _isDarkTheme = services.Settings.Current.Theme != "Light";

        // Handlers post to the UI thread, so bound properties change there whichever thread raises
        // the event.
        services.Engine.StatusChanged += (_, _) =>
            Dispatcher.UIThread.Post(UpdateEngineStatus);
        services.Store.LiveChanged += (_, _) =>
            Dispatcher.UIThread.Post(() => IsReconciling = !services.Store.IsLive);
        services.License.Changed += (_, _) =>
            Dispatcher.UIThread.Post(RaiseLicenseNagChanged);
        // Run once now, because the handlers above only react to later changes.
        UpdateEngineStatus();
        IsReconciling = !services.Store.IsLive;

        // Dismissal lives only in this view model's field and is not saved to settings.
        DismissNagCommand = ReactiveCommand.Create(() => { _nagDismissed = true; RaiseLicenseNagChanged(); });
        GoToLicenseSettingsCommand = ReactiveCommand.Create(() => { SelectedSectionName = "Settings"; });
        SelectSectionCommand = ReactiveCommand.Create<string>(section => SelectedSectionName = section);
        ToggleDockerGroupCommand = ReactiveCommand.Create(() => { IsDockerExpanded = !IsDockerExpanded; });
        BuyLicenseCommand = ReactiveCommand.Create(LicensingResources.OpenBuyPage);
    }

    public ReactiveCommand<Unit, Unit> DismissNagCommand { get; }
    public ReactiveCommand<Unit, Unit> GoToLicenseSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> BuyLicenseCommand { get; }

    // --- Commercial-use license notice (dismissable) ---

    public bool ShowLicenseNag => !_nagDismissed && _services.License.ShouldNag;

    /// <summary>
    /// Any status not listed gives an empty text.
    /// </summary>
    public string LicenseNagText => _services.License.Status switch
    {
        LicenseStatus.TrialExpired => "Your 30-day commercial trial has ended. BoxCar stays fully functional — commercial use requires a license.",
        LicenseStatus.OfflineGraceExpired => "Your license couldn't be verified recently. Connect to the internet or re-activate it.",
        LicenseStatus.Invalid => "Your license key is no longer valid.",
        _ => ""
    };

    private void RaiseLicenseNagChanged()
    {
        this.RaisePropertyChanged(nameof(ShowLicenseNag));
        this.RaisePropertyChanged(nameof(LicenseNagText));
    }

    public ViewModelBase CurrentSection
    {
        get => _currentSection;
        private set => this.RaiseAndSetIfChanged(ref _currentSection, value);
    }

    /// <summary>Which screen the content area is currently showing. Containers is the default.</summary>
    public string SelectedSectionName
    {
        get => _selectedSectionName;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedSectionName, value);
            // An unknown name falls back to Containers while _selectedSectionName keeps the
            // unknown string, so none of the Is…Active flags is true then.
            CurrentSection = value switch
            {
                "Images" => Images,
                "Volumes" => Volumes,
                "Networks" => Networks,
                "Repos" => Repos,
                "Services" => Services,
                "Terminal" => Terminal,
                "Settings" => Settings,
                _ => Containers,
            };
            // The setter runs fully even for an unchanged value, so OnActivated is called each
            // time Services is selected, including reselection.
            if (CurrentSection == Services) Services.OnActivated();
            // The flags are computed from the name, so each must be raised here for the sidebar to
            // update.
            this.RaisePropertyChanged(nameof(IsContainersActive));
            this.RaisePropertyChanged(nameof(IsImagesActive));
            this.RaisePropertyChanged(nameof(IsVolumesActive));
            this.RaisePropertyChanged(nameof(IsNetworksActive));
            this.RaisePropertyChanged(nameof(IsReposActive));
            this.RaisePropertyChanged(nameof(IsServicesActive));
            this.RaisePropertyChanged(nameof(IsTerminalActive));
            this.RaisePropertyChanged(nameof(IsSettingsActive));
        }
    }

    // Sidebar selection flags — each is true while its section is shown.
    public bool IsContainersActive => _selectedSectionName == "Containers";
    public bool IsImagesActive => _selectedSectionName == "Images";
    public bool IsVolumesActive => _selectedSectionName == "Volumes";
    public bool IsNetworksActive => _selectedSectionName == "Networks";
    public bool IsReposActive => _selectedSectionName == "Repos";
    public bool IsServicesActive => _selectedSectionName == "Services";
    public bool IsTerminalActive => _selectedSectionName == "Terminal";
    public bool IsSettingsActive => _selectedSectionName == "Settings";

    /// <summary>Whether the Docker sidebar group is expanded (showing its Containers /
    /// Images / Volumes / Networks entries).</summary>
    public bool IsDockerExpanded
    {
        get => _isDockerExpanded;
        private set => this.RaiseAndSetIfChanged(ref _isDockerExpanded, value);
    }

    public ReactiveCommand<string, Unit> SelectSectionCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleDockerGroupCommand { get; }

    public string EngineStatusText
    {
        get => _engineStatusText;
        private set => this.RaiseAndSetIfChanged(ref _engineStatusText, value);
    }

    /// <summary>"running" / "warning" / "error" — drives the status dot's colour in XAML.</summary>
    public string EngineStatusClass
    {
        get => _engineStatusClass;
        // The three Engine… booleans derive from this string and are re-raised with it.
        private set
        {
            this.RaiseAndSetIfChanged(ref _engineStatusClass, value);
            this.RaisePropertyChanged(nameof(EngineRunning));
            this.RaisePropertyChanged(nameof(EngineWarning));
            this.RaisePropertyChanged(nameof(EngineError));
        }
    }

    public bool EngineRunning => _engineStatusClass == "running";
    public bool EngineWarning => _engineStatusClass == "warning";
    public bool EngineError => _engineStatusClass == "error";

    public bool IsReconciling
    {
        get => _isReconciling;
        private set => this.RaiseAndSetIfChanged(ref _isReconciling, value);
    }

    private void UpdateEngineStatus()
    {
        var status = _services.Engine.Status;
        // Running shows "Mock engine" in mock mode, otherwise the engine's detail or a default;
        // any unlisted status shows its enum name.
        EngineStatusText = status switch
        {
            EngineStatus.Running => _services.IsMockMode ? "Mock engine" : _services.Engine.StatusDetail ?? "Engine running",
            EngineStatus.Starting => "Engine starting…",
            EngineStatus.Stopped => "Engine stopped",
            EngineStatus.Degraded => "Engine degraded",
            EngineStatus.Error => "Engine error: " + _services.Engine.StatusDetail,
            EngineStatus.NotInstalled => _services.Engine.StatusDetail ?? "Engine not installed",
            _ => status.ToString()
        };
        // Stopped and unlisted statuses give an empty class, so none of the three dot flags is
        // true.
        EngineStatusClass = status switch
        {
            EngineStatus.Running => "running",
            EngineStatus.Starting => "warning",
            EngineStatus.NotInstalled or EngineStatus.Degraded or EngineStatus.Error => "error",
            _ => ""
        };
    }

    /// <summary>Whether the dark theme is active. Bound to the titlebar toggle.</summary>
    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        // Applies the variant to the application when one exists and saves "Dark" or "Light"; both
        // steps run even when the value is unchanged.
        set
        {
            this.RaiseAndSetIfChanged(ref _isDarkTheme, value);
            var variant = value ? ThemeVariant.Dark : ThemeVariant.Light;
            if (Application.Current is { } app)
                app.RequestedThemeVariant = variant;
            _services.Settings.Update(s => s.Theme = value ? "Dark" : "Light");
        }
    }
}
