/*
 * Drives the tray popover: it turns engine status into display text and tone, turns the live
 * container store into grouped rows, and sends navigation choices to shell callbacks before
 * closing the popover. Store changes arrive through a throttled subscription that is moved to the
 * main thread. Engine-status and live-change events are posted to the UI dispatcher, so later
 * rebuilds and property raises happen on the UI side. Each Rebuild replaces every group view
 * model. Collapse state, seen-running ids and the open prompt row are kept here so they outlast
 * those rebuilds. Dispose ends the subscription and detaches both event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Threading;
using BoxCar.Core;
using BoxCar.Core.Models;
using DynamicData;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// Callbacks into the shell (TrayController).
/// </summary>
public sealed record TrayActions(
    Action<string> OpenSection,
    Action<ContainerInfo> OpenContainer,
    Action<ContainerInfo, string> DebugContainer,
    Action<ContainerGroup, GroupAction> OpenGroupAction,
    Action<ContainerInfo> OpenCleanup,
    Action<bool> Quit,
    Action Close);

/// <summary>
/// The tray popover: engine status, container groups with inline Quick Actions,
/// nav shortcuts, settings and quit (spec §6.2). Container rows are derived from
/// the live store; engine status comes from the machine-scope model.
/// </summary>
public sealed class TrayPopoverViewModel : ViewModelBase, IDisposable
{
    private readonly AppServices _services;
    private readonly TrayActions _actions;
    private readonly IDisposable _containerSubscription;

    /// <summary>
    /// Id of the one container whose prompt list is expanded, or null when none is; at most one row
    /// can be open at a time.
    /// </summary>
    private string? _promptsOpenFor;
    private bool _isStale;
    /// <summary>
    /// Keys of groups the user collapsed; Rebuild recreates every TrayGroupViewModel and reads this
    /// set to choose each new group's starting expansion.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new();
    /// <summary>
    /// Ids of containers seen in the Running state by any rebuild; ids are added and never removed,
    /// so a container that has since stopped still answers true in HasSeenRunning.
    /// </summary>
    private readonly HashSet<string> _seenRunning = new();

    public ObservableCollection<TrayGroupViewModel> Groups { get; } = new();
    public IReadOnlyList<string> Sections { get; } =
        ["Containers", "Images", "Volumes", "Networks", "Repos", "Terminal"];

    /// <summary>Spec §5.4: collapse redraw bursts; rows update in place.</summary>
    public RebuildGate MenuGate { get; } = new();

    private string _engineStatusText = "";
    public string EngineStatusText { get => _engineStatusText; private set => this.RaiseAndSetIfChanged(ref _engineStatusText, value); }

    /// <summary>
    /// Stopped maps to an empty class and, like "error", falls through to Danger; only Starting's
    /// "warning" gives Warning.
    /// </summary>
    public HealthTone EngineTone => _engineStatusClass switch
    {
        "running" => HealthTone.Success,
        "warning" => HealthTone.Warning,
        _ => HealthTone.Danger,
    };
    /// <summary>
    /// Has no change notification of its own; UpdateEngineStatus raises EngineTone after setting
    /// it.
    /// </summary>
    private string _engineStatusClass = "";

    /// <summary>
    /// These counts are set in Rebuild without notification; Rebuild raises them together with the
    /// derived summary text and tone flags.
    /// </summary>
    public int RunningCount { get; private set; }
    public int TotalCount { get; private set; }
    public string RunningSummary => $"{RunningCount} / {TotalCount} running";
    public HealthTone SummaryTone { get; private set; }
    public bool SummarySuccess => SummaryTone == HealthTone.Success;
    public bool SummaryWarning => SummaryTone == HealthTone.Warning;
    public bool SummaryDanger => SummaryTone == HealthTone.Danger;

    /// <summary>Engine not running: last-known rows stay, actions are shown disabled (spec §1.6, §6.2).</summary>
    public bool IsStale
    {
        get => _isStale;
        private set
        {
            // The early return means repeated status events that leave staleness unchanged do not
            // re-run the gated rebuild.
            if (_isStale == value) return;
            this.RaiseAndSetIfChanged(ref _isStale, value);
            this.RaisePropertyChanged(nameof(ListOpacity));
            this.RaisePropertyChanged(nameof(StaleTitle));
            this.RaisePropertyChanged(nameof(StaleDetail));
            // A dead engine means every Quick Action is suppressed; the cached
            // rows should stop looking clickable. Re-run the gate.
            MenuGate.Run(RebuildFromStore);
        }
    }

    public double ListOpacity => IsStale ? 0.5 : 1.0;

    /// <summary>
    /// Reads the engine status live, so it is re-raised from UpdateEngineStatus even when staleness
    /// itself has not changed.
    /// </summary>
    public string StaleTitle => _services.Engine.Status switch
    {
        EngineStatus.Starting => "Docker engine is starting",
        EngineStatus.Degraded or EngineStatus.Error => "Docker engine is not responding",
        EngineStatus.NotInstalled => "No Docker engine installed",
        _ => "Docker engine is not running",
    };

    public string StaleDetail
    {
        get
        {
            var last = _services.Store.LastUpdatedUtc;
            // A null LastUpdatedUtc means no refresh time is known, so the age clause is left out.
            if (last is not { } lastValue) return "Showing the last known state.";
            // A timestamp ahead of the clock gives a negative age, which Humanize reports as
            // "moments ago".
            var age = DateTimeOffset.UtcNow - lastValue;
            return $"Showing the last known state, from {Humanize(age)}.";
        }
    }

    public string EngineActionLabel => _services.Engine.Status == EngineStatus.Running
        ? "Stop engine"
        : "Start engine";

    public ReactiveCommand<string, Unit> OpenSectionCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> StartEngineCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleEngineCommand { get; }
    public ReactiveCommand<Unit, Unit> QuitCommand { get; }
    public ReactiveCommand<Unit, Unit> QuitAndStopEngineCommand { get; }

    public TrayPopoverViewModel(AppServices services, TrayActions actions)
    {
        _services = services;
        _actions = actions;

        OpenSectionCommand = ReactiveCommand.Create<string>(section =>
        {
            actions.OpenSection(section);
            actions.Close();
        });
        OpenSettingsCommand = ReactiveCommand.Create(() =>
        {
            actions.OpenSection("Settings");
            actions.Close();
        });
        // The start task is not awaited, so its failures are not observed here; the displayed
        // state changes only through the StatusChanged handler.
        StartEngineCommand = ReactiveCommand.Create(() => { _ = services.Engine.StartAsync(); });
        ToggleEngineCommand = ReactiveCommand.Create(() =>
        {
            // Any status other than Running, including Starting and NotInstalled, is treated as a
            // request to start.
            if (services.Engine.Status == EngineStatus.Running) _ = services.Engine.StopAsync();
            else _ = services.Engine.StartAsync();
        });
        QuitCommand = ReactiveCommand.Create(() => actions.Quit(false));
        QuitAndStopEngineCommand = ReactiveCommand.Create(() => actions.Quit(true));

        // Container rows derive from the live store: any refresh rebuilds the
        // groups, so updates appear without reopening.
        _containerSubscription = services.Store.Containers.Connect()
            .ToCollection()
            .Throttle(TimeSpan.FromMilliseconds(80))   // coalesce store change bursts
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => MenuGate.Run(RebuildFromStore));

        // Both handlers post to the UI dispatcher instead of acting inline, so bound properties
        // change on the UI thread whichever thread raises the event.
        services.Engine.StatusChanged += OnEngineStatusChanged;
        services.Store.LiveChanged += OnLiveChanged;
        // Status is set before the first build so that IsStale is already correct when Rebuild
        // computes counts and tone; this first build runs directly rather than through the gate.
        UpdateEngineStatus();
        Rebuild(services.Store.Containers.Items.ToArray());
    }

    private void OnEngineStatusChanged(object? sender, EngineStatus status) =>
        Dispatcher.UIThread.Post(UpdateEngineStatus);

    private void OnLiveChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => this.RaisePropertyChanged(nameof(StaleDetail)));

    private void UpdateEngineStatus()
    {
        var status = _services.Engine.Status;
        EngineStatusText = status switch
        {
            EngineStatus.Running => _services.IsMockMode
                ? "Mock engine"
                : _services.Engine.StatusDetail ?? "Engine running",
            EngineStatus.Starting => "Engine starting…",
            EngineStatus.Stopped => "Engine stopped",
            EngineStatus.Degraded => "Engine degraded",
            EngineStatus.Error => $"Engine error: {_services.Engine.StatusDetail}",
            EngineStatus.NotInstalled => _services.Engine.StatusDetail ?? "Engine not installed",
            _ => status.ToString(),
        };
        _engineStatusClass = status switch
        {
            EngineStatus.Running => "running",
            EngineStatus.Starting => "warning",
            EngineStatus.NotInstalled or EngineStatus.Degraded or EngineStatus.Error => "error",
            _ => "",
        };
        this.RaisePropertyChanged(nameof(EngineTone));
        this.RaisePropertyChanged(nameof(EngineActionLabel));
        // A flip in staleness triggers a gated rebuild. The title and detail are raised again
        // regardless, because the status can move from Stopped to Error while staying stale.
        IsStale = status != EngineStatus.Running;
        this.RaisePropertyChanged(nameof(StaleTitle));
        this.RaisePropertyChanged(nameof(StaleDetail));
    }

    /// <summary>
    /// Copies the store items into an array so that grouping and counting work on one snapshot.
    /// </summary>
    private void RebuildFromStore() =>
        Rebuild(_services.Store.Containers.Items.ToArray());

    private void Rebuild(IReadOnlyList<ContainerInfo> containers)
    {
        // Running ids are recorded before groups are built, so rows created below can already
        // query HasSeenRunning for them.
        foreach (var container in containers)
            if (container.State == ContainerState.Running) _seenRunning.Add(container.Id);

        // Clear-and-refill replaces every row. Any per-row state that must survive is kept in this
        // class, not in the rows.
        Groups.Clear();
        foreach (var group in ContainerGrouping.Build(containers))
            Groups.Add(new TrayGroupViewModel(_services, this, group, isExpanded: !_collapsedGroups.Contains(group.Key)));

        // Example: 3 of 5 containers running gives "3 / 5 running" with tone from ContainerHealth;
        // while stale the same list gives "0 / 5 running" with Danger.
        RunningCount = IsStale ? 0 : containers.Count(c => c.IsRunning);
        TotalCount = containers.Count;
        // Dead cached rows may still say 3/3 up — a stale engine must not claim
        // healthy (mirrors RunningCount's suppression above).
        SummaryTone = IsStale ? HealthTone.Danger : ContainerHealth.Tone(containers);
        this.RaisePropertyChanged(nameof(RunningCount));
        this.RaisePropertyChanged(nameof(TotalCount));
        this.RaisePropertyChanged(nameof(RunningSummary));
        this.RaisePropertyChanged(nameof(SummaryTone));
        this.RaisePropertyChanged(nameof(SummarySuccess));
        this.RaisePropertyChanged(nameof(SummaryWarning));
        this.RaisePropertyChanged(nameof(SummaryDanger));
    }

    /// <summary>
    /// Values are truncated to the whole unit below: 59 seconds gives "moments ago", 3.9 minutes
    /// gives "3 minutes ago", 90 minutes gives "1 hour ago", and 36 hours gives "1 day ago".
    /// </summary>
    private static string Humanize(TimeSpan age)
    {
        if (age < TimeSpan.FromMinutes(1)) return "moments ago";
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} minute{Plural((int)age.TotalMinutes)} ago";
        if (age < TimeSpan.FromDays(1)) return $"{(int)age.TotalHours} hour{Plural((int)age.TotalHours)} ago";
        return $"{(int)age.TotalDays} day{Plural((int)age.TotalDays)} ago";
    }

    /// <summary>
    /// Every count except exactly 1 gets the "s" suffix.
    /// </summary>
    private static string Plural(int count) => count == 1 ? "" : "s";

    /// <summary>Which row's Quick Actions menu is open (its debug prompts expand).</summary>
    public string? PromptsOpenFor
    {
        get => _promptsOpenFor;
        private set
        {
            if (_promptsOpenFor == value) return;
            this.RaiseAndSetIfChanged(ref _promptsOpenFor, value);
            // After the value changes, each row in the current Groups is refreshed so it can
            // re-check whether its prompts are the open ones.
            foreach (var row in Groups.SelectMany(g => g.Rows)) row.RefreshPromptsOpen();
        }
    }

    internal void TogglePrompts(string containerId)
    {
        // Toggling the open row closes it; toggling another row moves the single open slot.
        // Example: with "a" open, toggling "b" gives "b", and toggling "b" again gives null.
        PromptsOpenFor = PromptsOpenFor == containerId ? null : containerId;
    }

    internal void PickPrompt(ContainerInfo container, string prompt)
    {
        // The expanded prompt list is cleared before the debug callback runs, so no row stays open
        // after a pick.
        PromptsOpenFor = null;
        _actions.DebugContainer(container, prompt);
        _actions.Close();
    }

    internal void OpenContainer(ContainerInfo container)
    {
        _actions.OpenContainer(container);
        _actions.Close();
    }

    internal void OpenGroupAction(ContainerGroup group, GroupAction action)
    {
        _actions.OpenGroupAction(group, action);
        _actions.Close();
    }

    internal void OpenCleanup(ContainerInfo container)
    {
        _actions.OpenCleanup(container);
        _actions.Close();
    }

    /// <summary>
    /// Used by rows to tell a container that has run during this popover's life from one never seen
    /// running.
    /// </summary>
    internal bool HasSeenRunning(string containerId) => _seenRunning.Contains(containerId);

    /// <summary>
    /// Only records the key; it takes effect when Rebuild next creates the group view models.
    /// </summary>
    internal void SetGroupCollapsed(string key, bool collapsed)
    {
        if (collapsed) _collapsedGroups.Add(key);
        else _collapsedGroups.Remove(key);
    }

    public void Dispose()
    {
        // The store and engine outlive this view model, so leaving the handlers attached would
        // keep it alive and still posting updates.
        _containerSubscription.Dispose();
        _services.Engine.StatusChanged -= OnEngineStatusChanged;
        _services.Store.LiveChanged -= OnLiveChanged;
    }
}

/// <summary>
/// A single selectable debug prompt; its command passes the captured container and text to the
/// owner's PickPrompt, which clears the open prompts, calls the debug callback and closes the
/// popover.
/// </summary>
public sealed class TrayPromptViewModel : ViewModelBase
{
    public string Text { get; }
    public ReactiveCommand<Unit, Unit> PickCommand { get; }

    public TrayPromptViewModel(TrayPopoverViewModel owner, ContainerInfo container, string text)
    {
        Text = text;
        PickCommand = ReactiveCommand.Create(() => owner.PickPrompt(container, text));
    }
}
