/*
 * Backs the settings page. The constructor reads the current settings, the engine host type and
 * the mock flag once to fill fixed labels. It builds child view models for the engine choice and
 * the resources panel only where they apply. Toggle properties write straight back through
 * Settings.Update, and the start-at-login toggle also registers OS autostart. The license and
 * prerequisite sections keep no copies of their state: they re-read the license and setup
 * services, and they refresh by re-raising property names on the UI thread when those services
 * raise Changed.
 */
using System.Reactive;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Threading;
using BoxCar.Core;
using BoxCar.Engine.Windows;
using BoxCar.Engine.Windows.HyperV;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>True when running on Windows.</summary>
    public bool IsWindows { get; } = OperatingSystem.IsWindows();

    /// <summary>
    /// Every computed property reads through these services each time a binding asks, so license
    /// and setup texts show service state at read time, not at construction.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// The three engine toggles and the MCP flag are copied from settings once in the constructor.
    /// After that, each setter writes the field and the persisted setting together.
    /// </summary>
    private bool _startEngineAtLogin;
    private bool _lazyEngineStart;
    private bool _stopEngineOnQuit;
    private bool _mcpVerifyTools;
    private string _resetStatus = "";

    public SettingsViewModel(AppServices services)
    {
        _services = services;
        _startEngineAtLogin = services.Settings.Current.StartEngineAtLogin;
        _lazyEngineStart = services.Settings.Current.LazyEngineStart;
        _stopEngineOnQuit = services.Settings.Current.StopEngineOnQuit;
        // Hidden for an external engine, which the app attaches to rather than owns.
        ShowStopEngineOnQuit = !services.IsExternalEngine;
        // The service selection is checked first, so when it applies no EngineChoice is built and
        // HasEngineChoice stays false. Mock mode also leaves it null.
        if (services.Selection.Kind == Core.EngineKind.Service)
        {
            // The service is installed and is what would run — mirroring
            // what was launched just for this process would only mislead.
            EngineChoiceLockedReason =
                "The BoxCar engine service is installed on this machine, so it is the engine. "
                + "Uninstall the service to choose another.";
        }
        else if (!services.IsMockMode)
        {
            EngineChoice = new EngineChoiceViewModel(
                services.Settings, AppServices.BundledEngineAvailable(), services.LaunchEngineChoice);
        }

        // The reset button and the resources panel both need an engine the app owns. Any other
        // host leaves CanResetEngine false and Resources null.
        CanResetEngine = services.Engine is IOwnedEngineHost;
        if (services.Engine is IOwnedEngineHost owned)
        {
            Resources = new EngineResourcesViewModel(owned, services.Settings);
        }

        // Branch order decides the labels. Mock mode wins over everything else, and an external
        // host is recognised before the platform check, so the WSL2 labels only describe a
        // non-external engine on Windows. The last branch covers any host that matched none of the
        // others.
        if (services.IsMockMode)
        {
            EngineKind = "Mock backend (no engine) — unset BOXCAR_MOCK for the real engine";
            TransportInfo = "n/a";
            ContextInfo = "n/a";
        }
        else if (services.Engine is ExternalEngineHost external)
        {
            // A null Endpoint means nothing was found to attach to, and the label says so instead
            // of naming a product.
            EngineKind = external.Endpoint is null
                ? "No Docker engine found"
                : $"{external.ProductName} — someone else's engine; BoxCar attaches to it";
            TransportInfo = services.Endpoint?.Uri.ToString() ?? "no engine endpoint found";
            ContextInfo = services.Endpoint is null
                ? "n/a" : $"found via {services.Endpoint.Description}";
        }
        else if (IsWindows)
        {
            // The hvsock registration and the docker context are probed once, here, and no handler
            // in this class refreshes these two labels.
            EngineKind = "WSL2 distro 'boxcar-engine'";
            // "Stdio-mux fallback" scares people off when it's actually the
            // normal path until a service gets registered.
            TransportInfo = HvSockRegistry.IsServiceRegistered()
                ? "hvsock (fast path)"
                : "stdio-mux fallback — \"Fix what's missing\" below switches on the "
                    + "faster hvsock path";
            ContextInfo = ContextRegistrar.IsCurrentContext()
                ? "docker context 'boxcar' is the default"
                : "docker context is NOT set to 'boxcar'";
        }
        else if (services.Engine is BoxCar.Engine.Mac.Vm.VfkitEngineHost)
        {
            EngineKind = "Bundled engine — Alpine VM on Virtualization.framework (vfkit + gvproxy)";
            TransportInfo = services.Endpoint?.Uri.ToString() ?? "n/a";
            ContextInfo = "BoxCar owns this engine";
        }
        else
        {
            EngineKind = "BoxCar engine service";
            TransportInfo = services.Endpoint?.Uri.ToString() ?? "n/a";
            ContextInfo = "attached to the machine-wide engine";
        }

        ResetEngineCommand = ReactiveCommand.CreateFromTask(ResetEngineAsync);

        RecheckSetupCommand = ReactiveCommand.CreateFromTask(RecheckSetupAsync);

        // When the running application is not the App type, this returns a completed task, so the
        // command finishes without showing anything.
        OpenSetupCommand = ReactiveCommand.CreateFromTask(() =>
            Application.Current is App app ? app.ShowSetupAsync() : Task.CompletedTask);

        // The page shows the last known report immediately and refreshes
        // whenever the checker finishes.
        services.Setup.Changed += (_, _) =>
            Dispatcher.UIThread.Post(RefreshSetup);
        // The handler is subscribed before this first call, so a report that finishes in between
        // is not missed. Later refreshes are posted to the UI thread.
        RefreshSetup();

        // Licensing. Status flips as periodic verification completes, so the
        // page re-reads on the service's Changed event.
        ActivateLicenseCommand = ReactiveCommand.CreateFromTask(ActivateLicenseAsync);
        DeactivateLicenseCommand = ReactiveCommand.CreateFromTask(DeactivateLicenseAsync);
        SwitchToPersonalCommand = ReactiveCommand.Create(() => SwitchMode(Core.Licensing.UsageMode.Personal));
        SwitchToCommercialCommand = ReactiveCommand.Create(() => SwitchMode(Core.Licensing.UsageMode.Commercial));
        BuyLicenseCommand = ReactiveCommand.Create(LicensingResources.OpenBuyPage);
        // The handler only re-raises names rather than setting values, because every license
        // property is computed from License.State on each read.
        services.License.Changed += (_, _) => Dispatcher.UIThread.Post(RaiseLicenseChanged);

        // The stored DefaultAgent id is resolved to a definition here; the SelectedAgent setter
        // writes the id back.
        _selectedAgent = AgentCatalog.Resolve(services.Settings.Current.DefaultAgent);
        _mcpVerifyTools = services.Settings.Current.McpVerifyTools;
        AgentsEnabled = services.AgentsEnabled;
        if (AgentsEnabled)
        {
            // The availability probe starts without being awaited, so the constructor returns at
            // once and the text keeps its checking message until the result is posted. With agents
            // disabled the probe never runs, and that message stays.
            _ = CheckAgentAvailabilityAsync();
        }

        McpServerPath = McpRegistration.FindServer();
        // When no server is found, the snippet list is empty and HasMcpServer is false.
        McpSnippets = McpServerPath is null
            ? []
            : McpRegistration.BuildSnippets(McpServerPath);
    }

    public string EngineKind { get; }
    public string TransportInfo { get; }
    public string ContextInfo { get; }

    /// <summary>What runs when nothing is installed — launched-per-process
    /// or just the engine service. Null when locked.</summary>
    public EngineChoiceViewModel? EngineChoice { get; }
    public bool HasEngineChoice => EngineChoice is not null;

    /// <summary>When the choice is forced (the service is installed),
    /// the explanation; null when the user may choose.</summary>
    public string? EngineChoiceLockedReason { get; }
    public bool IsEngineChoiceLocked => EngineChoiceLockedReason is not null;

    /// <summary>Stop-on-quit has nothing to stop for the machine-wide service.</summary>
    public bool ShowStopEngineOnQuit { get; }
    public bool CanResetEngine { get; }

    /// <summary>The engine's resource usage and config — owned engine only.</summary>
    public EngineResourcesViewModel? Resources { get; }
    public bool HasResources => Resources is not null;

    public ReactiveCommand<Unit, Unit> ResetEngineCommand { get; }
    public ReactiveCommand<Unit, Unit> RecheckSetupCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenSetupCommand { get; }

    // ---- License section ----

    public ReactiveCommand<Unit, Unit> ActivateLicenseCommand { get; }
    public ReactiveCommand<Unit, Unit> DeactivateLicenseCommand { get; }
    public ReactiveCommand<Unit, Unit> SwitchToPersonalCommand { get; }
    public ReactiveCommand<Unit, Unit> SwitchToCommercialCommand { get; }
    public ReactiveCommand<Unit, Unit> BuyLicenseCommand { get; }

    private string _licenseKeyInput = "";
    private bool _isLicenseBusy;
    private string _licenseActionStatus = "";

    /// <summary>
    /// Maps the license service's status to one sentence. NotApplicable splits on whether Personal
    /// mode is chosen, and any status not listed yields an empty string. LastValidatedUtc prints as
    /// a local short date, or blank when it is null.
    /// </summary>
    public string LicenseStatusText
    {
        get
        {
            var state = _services.License.State;
            return _services.License.Status switch
            {
                Core.Licensing.LicenseStatus.NotApplicable => state.Mode == Core.Licensing.UsageMode.Personal
                    ? "Personal use — free. Commercial use requires a license."
                    : "Usage mode not chosen yet.",
                Core.Licensing.LicenseStatus.TrialActive => $"Commercial trial — {TrialDaysLeft} days left.",
                Core.Licensing.LicenseStatus.TrialExpired => "Trial expired — commercial use requires a license key.",
                Core.Licensing.LicenseStatus.Licensed => $"Licensed to this machine (last verified " +
                    $"{state.LastValidatedUtc?.ToLocalTime():d}).",
                Core.Licensing.LicenseStatus.OfflineGraceExpired => "Your license couldn't be verified for a while — connect " +
                    "to the internet or re-activate.",
                Core.Licensing.LicenseStatus.Invalid => "License key is invalid or has been revoked.",
                _ => "",
            };
        }
    }

    /// <summary>
    /// Days remaining, rounded up and clamped at zero. With 2.3 days left it returns 3, and once
    /// the trial length has passed it returns 0. A missing start time makes elapsed zero, so the
    /// full trial length is shown.
    /// </summary>
    private int TrialDaysLeft
    {
        get
        {
            var elapsed = DateTimeOffset.UtcNow -
                          (_services.License.State.TrialStartedUtc ?? DateTimeOffset.UtcNow);
            var left = BoxCar.Core.Licensing.LicensePolicy.TrialLength - elapsed;
            return Math.Max(0, (int)Math.Ceiling(left.TotalDays));
        }
    }

    public bool IsPersonalMode => _services.License.State.Mode == Core.Licensing.UsageMode.Personal;
    public bool IsCommercialMode => _services.License.State.Mode == Core.Licensing.UsageMode.Commercial;
    public bool HasActiveLicense => _services.License.State.LicenseKey is not null;

    /// <summary>
    /// The key entry row appears only in commercial mode without a stored key. RaiseLicenseChanged
    /// re-raises it together with the values it depends on.
    /// </summary>
    public bool ShowActivationRow => IsCommercialMode && !HasActiveLicense;

    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set => this.RaiseAndSetIfChanged(ref _licenseKeyInput, value);
    }

    public bool IsLicenseBusy
    {
        get => _isLicenseBusy;
        private set => this.RaiseAndSetIfChanged(ref _isLicenseBusy, value);
    }

    public string LicenseActionStatus
    {
        get => _licenseActionStatus;
        private set => this.RaiseAndSetIfChanged(ref _licenseActionStatus, value);
    }

    /// <summary>
    /// Sets the busy flag and a progress message, then activates the typed key. On success the
    /// input is cleared; otherwise the failure is described from the result. Exceptions from
    /// ActivateAsync are not caught here, but finally still clears the busy flag.
    /// </summary>
    private async Task ActivateLicenseAsync()
    {
        IsLicenseBusy = true;
        LicenseActionStatus = "Activating…";
        try
        {
            var result = await _services.License.ActivateAsync(LicenseKeyInput);
            if (result.Success)
            {
                LicenseKeyInput = "";
                LicenseActionStatus = "License activated — thank you!";
                return;
            }

            LicenseActionStatus = LicensingResources.DescribeActivationFailure(result);
        }
        finally { IsLicenseBusy = false; }
    }

    /// <summary>
    /// The busy flag is cleared in finally whether or not DeactivateAsync throws. Only a completed
    /// call sets the status message.
    /// </summary>
    private async Task DeactivateLicenseAsync()
    {
        IsLicenseBusy = true;
        try
        {
            await _services.License.DeactivateAsync();
            LicenseActionStatus = "License deactivated on this machine.";
        }
        finally { IsLicenseBusy = false; }
    }

    /// <summary>
    /// Clearing the action status stops a message from the previous mode from showing after the
    /// switch.
    /// </summary>
    private void SwitchMode(Core.Licensing.UsageMode mode)
    {
        _services.License.SetUsageMode(mode);
        LicenseActionStatus = "";
    }

    /// <summary>
    /// These five properties have no backing fields, so bindings only re-read them when their names
    /// are raised here.
    /// </summary>
    private void RaiseLicenseChanged()
    {
        this.RaisePropertyChanged(nameof(LicenseStatusText));
        this.RaisePropertyChanged(nameof(IsPersonalMode));
        this.RaisePropertyChanged(nameof(IsCommercialMode));
        this.RaisePropertyChanged(nameof(HasActiveLicense));
        this.RaisePropertyChanged(nameof(ShowActivationRow));
    }

    // ---- Prerequisite section ----

    public ObservableCollection<PrerequisiteRowViewModel> SetupItems { get; } = new();
    public bool HasSetupItems => SetupItems.Count > 0;

    /// <summary>Only shown once there's a blocker it can actually do
    /// something about — on a normal machine the page stays quiet.</summary>
    public bool ShowSetupSection => _services.Setup.Report.Unmet.Count > 0;

    /// <summary>
    /// Checks run in a fixed order. No report, or a report that is not blocked and has nothing
    /// unmet, gives the all-clear. A blocked report counts its Blocking items; otherwise Unmet
    /// items are counted. For example, two blocking items give the plural required-items sentence,
    /// and one unmet optional item gives the singular optional sentence.
    /// </summary>
    public string SetupSummary
    {
        get
        {
            var report = _services.Setup.Report;
            if (report is null || (!report.IsBlocked && report.Unmet is not { Count: > 0 }))
            {
                return $"Everything BoxCar needs is in place ({_services.Setup.Checker.PlatformName}).";
            }
            if (report.IsBlocked)
            {
                return report.Blocking.Count == 1
                    ? "1 required item is missing — the engine cannot start until it is in place."
                    : $"{report.Blocking.Count} required items are missing — the engine cannot start " +
                      "until they are in place.";
            }
            return report.Unmet.Count == 1
                ? "1 optional item is missing. BoxCar works, with less speed or fewer conveniences."
                : $"{report.Unmet.Count} optional items are missing. BoxCar works, with less speed " +
                  "or fewer conveniences.";
        }
    }

    /// <summary>
    /// The fix button is enabled only when the report lists something the checker can install.
    /// </summary>
    public bool CanFixSetup => _services.Setup.Report.Installable.Count > 0;

    /// <summary>
    /// Only re-evaluates. SetupItems is not rebuilt here; it refreshes through the Setup.Changed
    /// subscription when the setup service raises that event.
    /// </summary>
    private async Task RecheckSetupAsync()
    {
        await _services.Setup.EvaluateAsync(default);
    }

    private void RefreshSetup()
    {
        // Rows are rebuilt from scratch so they match the latest report exactly, with new row
        // objects on each refresh.
        SetupItems.Clear();
        // Only what's still wrong — a settings page is for action, not
        // for reviewing a satisfied list.
        foreach (var item in _services.Setup.Report.Unmet)
        {
            SetupItems.Add(new PrerequisiteRowViewModel(item));
        }
        // The page is mounted already, so bindings have to be told the
        // data arrived.
        this.RaisePropertyChanged(nameof(HasSetupItems));
        this.RaisePropertyChanged(nameof(ShowSetupSection));
        this.RaisePropertyChanged(nameof(SetupSummary));
        this.RaisePropertyChanged(nameof(CanFixSetup));
    }

    public bool StartEngineAtLogin
    {
        get => _startEngineAtLogin;
        set
        {
            // Each assignment saves the setting and then sets OS autostart to match on Windows or
            // macOS. On any other OS only the stored setting changes.
            this.RaiseAndSetIfChanged(ref _startEngineAtLogin, value);
            _services.Settings.Update(s => s.StartEngineAtLogin = value);
            if (IsWindows)
            {
                AutostartRegistrar.SetEnabled(value);
            }
            else if (OperatingSystem.IsMacOS())
            {
                BoxCar.Engine.Mac.MacAutostart.SetEnabled(value);
            }
        }
    }

    // ---- MCP section ----

    public bool McpVerifyTools
    {
        get => _mcpVerifyTools;
        set
        {
            // The field and the persisted setting are written together, the same as the other
            // toggles.
            this.RaiseAndSetIfChanged(ref _mcpVerifyTools, value);
            _services.Settings.Update(s => s.McpVerifyTools = value);
        }
    }

    public bool LazyEngineStart
    {
        get => _lazyEngineStart;
        set
        {
            this.RaiseAndSetIfChanged(ref _lazyEngineStart, value);
            _services.Settings.Update(s => s.LazyEngineStart = value);
        }
    }

    public bool StopEngineOnQuit
    {
        get => _stopEngineOnQuit;
        set
        {
            this.RaiseAndSetIfChanged(ref _stopEngineOnQuit, value);
            _services.Settings.Update(s => s.StopEngineOnQuit = value);
        }
    }

    public string ResetStatus
    {
        get => _resetStatus;
        private set => this.RaiseAndSetIfChanged(ref _resetStatus, value);
    }

    // ---- Agents section ----

    public bool AgentsEnabled { get; }

    /// <summary>
    /// Lists the whole catalog whether or not AgentsEnabled is set.
    /// </summary>
    public IReadOnlyList<AgentDefinition> Agents { get; } = AgentCatalog.All;

    private AgentDefinition _selectedAgent;

    public AgentDefinition SelectedAgent
    {
        get => _selectedAgent;
        set
        {
            // Bindings can leave the selection momentarily unset — those
            // transitions must not clobber the persisted choice.
            if (value is null) return;
            this.RaiseAndSetIfChanged(ref _selectedAgent, value);
            // Only the agent's Id is persisted; the constructor resolves it back through
            // AgentCatalog.Resolve.
            _services.Settings.Update(s => s.DefaultAgent = value.Id);
        }
    }

    private string _agentAvailabilityText = "Checking installed agents…";
    public string AgentAvailabilityText
    {
        get => _agentAvailabilityText;
        private set => this.RaiseAndSetIfChanged(ref _agentAvailabilityText, value);
    }

    /// <summary>
    /// Probes each catalog agent in turn and builds one "installed" or "not found" part per agent,
    /// joined with a middle dot. ConfigureAwait(false) lets the loop continue off the UI thread, so
    /// the final assignment is posted back to it.
    /// </summary>
    private async Task CheckAgentAvailabilityAsync()
    {
        var parts = new List<string>();
        foreach (var agent in AgentCatalog.All)
        {
            var installed = await AgentCatalog.IsAvailableAsync(agent).ConfigureAwait(false);
            parts.Add($"{agent.DisplayName}: {(installed ? "installed" : "not found")}");
        }
        Dispatcher.UIThread.Post(() => AgentAvailabilityText = string.Join("  ·  ", parts));
    }

    /// <summary>The boxcar-mcp executable, or null when this install can't
    /// host MCP.</summary>
    public string? McpServerPath { get; }
    public bool HasMcpServer => McpServerPath is not null;
    private string _mcpCopyStatus = "";

    public IReadOnlyList<McpClientSnippet> McpSnippets { get; }

    /// <summary>
    /// Unlike the other status texts, this setter is public, so the value can be set from outside
    /// the view model.
    /// </summary>
    public string McpCopyStatus
    {
        get => _mcpCopyStatus;
        set => this.RaiseAndSetIfChanged(ref _mcpCopyStatus, value);
    }

    /// <summary>
    /// Re-checks the host type even though CanResetEngine gates the button, and answers a non-owned
    /// engine with a message. For an owned engine it resets and then starts again. An exception
    /// from either step is caught and shown in ResetStatus.
    /// </summary>
    private async Task ResetEngineAsync()
    {
        var engine = _services.Engine;
        if (engine is not IOwnedEngineHost owned)
        {
            ResetStatus = "Reset only applies to a BoxCar-owned engine.";
            return;
        }

        try
        {
            ResetStatus = "Resetting engine (this deletes all containers, images and volumes)…";
            await owned.ResetAsync();
            await owned.StartAsync();
            ResetStatus = "Engine reset complete.";
        }
        catch (Exception ex)
        {
            ResetStatus = "Reset failed: " + ex.Message;
        }
    }
}

/// <summary>One prerequisite: what it is, how much it matters, and what
/// to run if they'd rather do it themselves.</summary>
public sealed class PrerequisiteRowViewModel : ViewModelBase
{
    /// <summary>
    /// Flattens a prerequisite into display flags. Any importance other than Required is labelled
    /// "Optional". IsError is set only for an unsatisfied Required item and IsWarning only for an
    /// unsatisfied Recommended one, so an unsatisfied Recommended item reads "Optional" with a
    /// warning. HasManualCommand is false for a null, empty or whitespace command.
    /// </summary>
    public PrerequisiteRowViewModel(Core.Prerequisites.Prerequisite item)
    {
        Title = item.Title;
        Detail = item.Detail;
        ManualCommand = item.ManualCommand;
        HasManualCommand = !string.IsNullOrWhiteSpace(item.ManualCommand);
        ImportanceLabel = item.Importance == Core.Prerequisites.PrerequisiteImportance.Required
            ? "Required"
            : "Optional";
        IsError = item.Importance == Core.Prerequisites.PrerequisiteImportance.Required &&
                  !item.IsSatisfied;
        IsWarning = item.Importance == Core.Prerequisites.PrerequisiteImportance.Recommended &&
                    !item.IsSatisfied;
        IsRunning = item.IsSatisfied;
    }

    public string Title { get; }
    public string Detail { get; }
    public string ManualCommand { get; }
    public bool HasManualCommand { get; }
    public string ImportanceLabel { get; }
    public bool IsError { get; }
    public bool IsWarning { get; }
    public bool IsRunning { get; }
}
