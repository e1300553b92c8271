/*
 * Keeps a grouped, filterable tree of container rows in step with the store's container cache, and
 * drives the detail pane from the selected row. Store changes and filter edits are each throttled,
 * then marshalled to the main thread and passed through MenuGate. After that, Rebuild discards
 * every group and row and builds new ones. State that must outlive a rebuild lives on
 * ContainersViewModel, not on the rows, and Rebuild hands it to each new row: collapsed groups,
 * expanded rows, pending lifecycle actions and the selected id. Each row runs Start/Stop/Restart
 * through Guarded, which shows a pending label during the call and records any failure inline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BoxCar.Core;
using DynamicData;
using ReactiveUI;
using System.Linq;
using System.Reactive.Linq;

namespace BoxCar.App.ViewModels;

public sealed class ContainersViewModel : ViewModelBase
{
    readonly AppServices _services;
    readonly AgentHandoff _handoff;
    ContainerRowViewModel? _selectedRow;
    ContainerDetailViewModel? _detail;
    /// <summary>
    /// Id passed to SelectById whose row wasn't in the tree yet; it is retried at the end of every
    /// Rebuild and cleared once found.
    /// </summary>
    string? _pendingSelectId;

    // Detail pane width bounds the GridSplitter and the persisted value share.
    public const double MinDetailWidth = 360;
    public const double MaxDetailWidth = 900;
    string _filter = "";
    // Expand state is kept out of Groups/rows: the store re-emits the whole
    // collection constantly, and tree rebuilds must not reset expansion.
    readonly HashSet<string> _collapsedGroups = [];
    /// <summary>
    /// Opposite polarity to _collapsedGroups: groups start expanded and only collapses are
    /// recorded, while rows start collapsed and only expansions are recorded.
    /// </summary>
    readonly HashSet<string> _expandedRows = [];

    public ObservableCollection<GroupHeaderViewModel> Groups { get; } = [];

    /// <summary>Gates rebuilds while a context menu is open (the parent's
    /// ongoing ItemsControl re-render would switch the open menu off).</summary>
    public RebuildGate MenuGate { get; } = new();

    public ContainersViewModel(AppServices services, AgentHandoff handoff)
    {
        _services = services;
        _handoff = handoff;

        // The cache is the single source of truth, so the tree is rebuilt
        // from its items.
        _services.Store.Containers.Connect()
            .ToCollection()
            .Throttle(TimeSpan.FromMilliseconds(80))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => MenuGate.Run(RebuildFromStore));

        // Filter edits wait 150 ms (store emissions wait 80 ms) so a burst of keystrokes or
        // updates causes one rebuild, run on the main thread through the gate.
        this.WhenAnyValue(vm => vm.Filter)
            .Throttle(TimeSpan.FromMilliseconds(150))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => MenuGate.Run(RebuildFromStore));
    }

    /// <summary>
    /// Rebuild gets a snapshot array of the cache's current items, so filtering and grouping work
    /// on a fixed list.
    /// </summary>
    void RebuildFromStore() => Rebuild(_services.Store.Containers.Items.ToArray());

    public string Filter
    {
        get => _filter;
        set => this.RaiseAndSetIfChanged(ref _filter, value);
    }

    public ContainerRowViewModel? SelectedRow => _selectedRow;

    public void Select(ContainerRowViewModel? row)
    {
        // Re-selecting the same row instance is a no-op, so the detail pane isn't recreated.
        if (ReferenceEquals(_selectedRow, row)) return;
        if (_selectedRow != null) _selectedRow.IsSelected = false;
        _selectedRow = row;
        if (row != null) row.IsSelected = true;
        this.RaisePropertyChanged(nameof(SelectedRow));
        // Deselecting disposes the detail view model before dropping it.
        if (row == null)
        {
            Detail?.Dispose();
            Detail = null;
        }
        else if (Detail is { } existing && existing.Info.Id == row.Info.Id)
        {
            // Same container re-selected — don't destroy live detail state.
            existing.UpdateInfo(row.Info);
        }
        else
        {
            Detail?.Dispose();
            // The new detail gets CloseDetail, so closing it goes through Select(null) and clears
            // the row highlight as well.
            Detail = new ContainerDetailViewModel(_services, row.Info, _handoff, CloseDetail);
        }
    }

    public ContainerDetailViewModel? Detail
    {
        get => _detail;
        private set => this.RaiseAndSetIfChanged(ref _detail, value);
    }

    void CloseDetail() => Select(null);

    /// <summary>Expand the owning group and select the row for a container id.
    /// Retries on the next store emission if the row doesn't exist yet.</summary>
    public void SelectById(string containerId)
    {
        // Searches every group in order and selects the first row with a matching id, expanding
        // its group.
        foreach (var group in Groups)
        {
            var row = group.Rows.FirstOrDefault(r => r.Info.Id == containerId);
            if (row != null)
            {
                group.IsExpanded = true;
                Select(row);
                _pendingSelectId = null;
                return;
            }
        }
        // Not found yet: remember the id so the next Rebuild retries it.
        _pendingSelectId = containerId;
    }

    /// <summary>Detail pane width — the saved split, clamped so the pane
    /// can't open as a sliver or crowd out the list.</summary>
    public double DetailPaneWidth =>
        Math.Clamp(_services.Settings.Current.DetailPaneWidth, MinDetailWidth, MaxDetailWidth);

    /// <summary>Called when the user drags the pane's left edge; persisted so
    /// the choice survives restarts.</summary>
    public void SaveDetailPaneWidth(double width)
    {
        // Compares against the clamped width and ignores moves under one unit. For example, a
        // saved 355 reads as 360, so a drag ending at 360.4 writes nothing.
        if (width <= 0 || Math.Abs(width - DetailPaneWidth) < 1) return;
        _services.Settings.Update(settings => settings.DetailPaneWidth = width);
    }

    // Optimistic Start/Stop/Restart tracking. It lives on the VIEW MODEL,
    // not the rows, because rows are recreated on every rebuild — Rebuild
    // reapplies this to whatever rows it just created.
    readonly System.Collections.Generic.Dictionary<string, string> _pendingActions =
        new(StringComparer.Ordinal);

    void SetPending(string containerId, string? action)
    {
        // A null action removes the entry, so rows built later get no pending state.
        if (action == null) _pendingActions.Remove(containerId);
        else _pendingActions[containerId] = action;

        // Live rows read the dictionary only when constructed, so existing rows with this id are
        // updated directly.
        foreach (var group in Groups)
        foreach (var row in group.Rows)
            if (row.Info.Id == containerId) row.PendingAction = action;
    }

    void Rebuild(System.Collections.Generic.IReadOnlyList<BoxCar.Core.Models.ContainerInfo> containers)
    {
        // Capture the selected id before Groups.Clear throws away the old row objects.
        var selectedId = _selectedRow?.Info.Id;
        ContainerRowViewModel? reselected = null;

        // A blank or whitespace filter keeps everything; otherwise a container matches on a
        // case-insensitive substring of its name or image.
        var source = string.IsNullOrWhiteSpace(Filter)
            ? containers
            : containers.Where(c =>
                    c.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase) ||
                    c.Image.Contains(Filter, StringComparison.OrdinalIgnoreCase))
                .ToList();

        Groups.Clear();
        foreach (var group in ContainerGrouping.Build(source))
        {
            var key = group.Key;
            // The group opens expanded unless its key was collapsed earlier; the callback closes
            // over the key, so toggles made after this rebuild still reach the shared set.
            var groupVm = new GroupHeaderViewModel(
                _services, group.Name, group.IsComposeProject, group.Containers,
                group.Running, group.Total, !_collapsedGroups.Contains(key),
                expanded =>
                {
                    if (expanded) _collapsedGroups.Remove(key);
                    else _collapsedGroups.Add(key);
                });

            foreach (var info in group.Containers)
            {
                var id = info.Id;
                // Each new row is seeded from the shared state: its expansion, any pending action,
                // and a pending callback routed to SetPending for its id.
                var row = new ContainerRowViewModel(_services, info, _handoff,
                    _expandedRows.Contains(id),
                    expanded =>
                    {
                        if (expanded) _expandedRows.Add(id);
                        else _expandedRows.Remove(id);
                    },
                    _pendingActions.GetValueOrDefault(id),
                    pending => SetPending(id, pending));
                groupVm.Rows.Add(row);
                if (id == selectedId) reselected = row;
            }

            Groups.Add(groupVm);
        }

        // Preserve selection and the detail pane across rebuilds.
        if (reselected != null)
        {
            // Assigns the new instance directly rather than calling Select, so the existing Detail
            // is kept and only its info is refreshed.
            _selectedRow = reselected;
            reselected.IsSelected = true;
            this.RaisePropertyChanged(nameof(SelectedRow));
            Detail?.UpdateInfo(reselected.Info);
        }
        else if (selectedId != null)
        {
            // The selected container is gone or filtered out, so the selection clears and its
            // detail is disposed.
            _selectedRow = null;
            this.RaisePropertyChanged(nameof(SelectedRow));
            Detail?.Dispose();
            Detail = null;
        }

        // Retries a deferred SelectById now that the new rows exist.
        if (_pendingSelectId is { } pending) SelectById(pending);
    }
}

/// <summary>
/// One group header. Summary reads, for example, "2/5 running", and Tone is computed from the
/// group's containers.
/// </summary>
public sealed class GroupHeaderViewModel : ViewModelBase
{
    readonly AppServices _services;
    readonly System.Collections.Generic.IReadOnlyList<BoxCar.Core.Models.ContainerInfo> _containers;
    bool _isExpanded;
    readonly Action<bool>? _onExpandedChanged;

    public string Name { get; }
    public bool IsComposeProject { get; }
    public string Summary { get; }
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // The guard means the expansion callback fires only on a real change.
            if (_isExpanded == value) return;
            this.RaiseAndSetIfChanged(ref _isExpanded, value);
            _onExpandedChanged?.Invoke(value);
        }
    }
    public BoxCar.Core.HealthTone Tone { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> ToggleExpandCommand { get; }

    public ObservableCollection<ContainerRowViewModel> Rows { get; } = [];

    public GroupHeaderViewModel(
        AppServices services,
        string name,
        bool isComposeProject,
        System.Collections.Generic.IReadOnlyList<BoxCar.Core.Models.ContainerInfo> containers,
        int running,
        int total,
        bool isExpanded,
        Action<bool>? onExpandedChanged = null)
    {
        _services = services;
        _containers = containers;
        Name = name;
        IsComposeProject = isComposeProject;
        Summary = $"{running}/{total} running";
        Tone = BoxCar.Core.ContainerHealth.Tone(containers);
        _isExpanded = isExpanded;
        _onExpandedChanged = onExpandedChanged;
        ToggleExpandCommand = ReactiveCommand.Create(() => { IsExpanded = !IsExpanded; });
    }
    
    /// <summary>
    /// The action view model gets the container list captured when this header was built.
    /// </summary>
    public GroupActionViewModel CreateActionViewModel(GroupAction action) =>
        new GroupActionViewModel(_services, Name, action, _containers);
}

public sealed record RowFact(string Label, string Value);

/// <summary>
/// One container row. Its optimistic PendingAction and expansion are seeded and reported through
/// callbacks from the parent, because the row object only lasts until the next rebuild.
/// </summary>
public sealed class ContainerRowViewModel : ViewModelBase
{
    readonly AppServices _services;
    string? _pendingAction;
    readonly Action<string?>? _onPendingChanged;
    bool _isSelected;
    bool _isExpanded;
    Action<bool>? _onExpandedChanged;

    public BoxCar.Core.Models.ContainerInfo Info { get; }
    public BoxCar.Core.HealthTone Tone => BoxCar.Core.ContainerHealth.Tone(Info);
    /// <summary>
    /// Pulses while a lifecycle action is pending or while container health reports the container
    /// as starting.
    /// </summary>
    public bool IsPulsing => IsActing || BoxCar.Core.ContainerHealth.IsStarting(Info);

    /// <summary>
    /// Optimistic lifecycle state owned by the VIEW MODEL, not the inbound
    /// store — rows are rebuilt on every store emission, so optimistic state
    /// has to live above the rows. Explicit only because SetPending on the
    /// parent needs to mutate every row holding the id.
    /// </summary>
    public string? PendingAction
    {
        get => _pendingAction;
        internal set
        {
            if (_pendingAction == value) return;
            this.RaiseAndSetIfChanged(ref _pendingAction, value);
            this.RaisePropertyChanged(nameof(IsActing));
            this.RaisePropertyChanged(nameof(IsPulsing));
            this.RaisePropertyChanged(nameof(StatusText));
        }
    }

    public bool IsActing => PendingAction != null;
    /// <summary>
    /// While an action is pending, its label such as "Starting…" replaces the store's status text.
    /// </summary>
    public string StatusText => PendingAction ?? Info.Status;
    public System.Collections.Generic.IReadOnlyList<PortLinkViewModel> PublishedPorts { get; }
    public bool HasPublishedPorts => PublishedPorts.Count > 0;

    public bool IsSelected
    {
        get => _isSelected;
        internal set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            this.RaiseAndSetIfChanged(ref _isExpanded, value);
            _onExpandedChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// A new array on every read. State falls back to the enum name when Status is empty; Created,
    /// Networks and Volumes show "—" when unset or empty.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<RowFact> Facts => new[]
    {
        new RowFact("Image", Info.Image),
        new RowFact("State", Info.Status.Length > 0 ? Info.Status : Info.State.ToString()),
        new RowFact("Created", Info.Created != default ? Info.Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—"),
        new RowFact("Networks", Info.Networks.Count > 0 ? string.Join(", ", Info.Networks) : "—"),
        new RowFact("Volumes", Info.Volumes.Count > 0 ? string.Join(", ", Info.Volumes) : "—"),
    };

    public ReactiveUI.ReactiveCommand<Unit, Unit> StartCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> StopCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> RestartCommand { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> DebugWithAiCommand { get; }
    public bool CanDebugWithAi { get; }

    string _actionError = "";
    
    public ContainerRowViewModel(
        AppServices services,
        BoxCar.Core.Models.ContainerInfo info,
        AgentHandoff handoff,
        bool isExpanded = false,
        Action<bool>? onExpandedChanged = null,
        string? pendingAction = null,
        Action<string?>? onPendingChanged = null)
    {
        _services = services;
        Info = info;
        _pendingAction = pendingAction;
        _onPendingChanged = onPendingChanged;
        _isExpanded = isExpanded;
        _onExpandedChanged = onExpandedChanged;
        // Checked once, when the row is built; a rebuild makes new rows, which check again.
        CanDebugWithAi = handoff.CanDebug(info);
        DebugWithAiCommand = ReactiveCommand.CreateFromTask(() => handoff.DebugContainerAsync(Info));
        // Only published ports get link view models; HasPublishedPorts depends on this list.
        PublishedPorts = Info.Ports.Where(p => p.IsPublished).Select(p => new PortLinkViewModel(p)).ToList();

        // Each lifecycle command goes through Guarded with its own pending label and backend call.
        StartCommand = ReactiveCommand.CreateFromTask(() =>
            Guarded("Starting…", () => services.Backend.StartContainerAsync(Info.Id)));
        StopCommand = ReactiveCommand.CreateFromTask(() =>
            Guarded("Stopping…", () => services.Backend.StopContainerAsync(Info.Id)));
        RestartCommand = ReactiveCommand.CreateFromTask(() =>
            Guarded("Restarting…", () => services.Backend.RestartContainerAsync(Info.Id)));
    }

    public ContainerCleanupViewModel CreateCleanupViewModel() => new ContainerCleanupViewModel(_services, Info);

    /// <summary>
    /// Last Start/Stop/Restart failure, shown inline on the row, with
    /// exec-format advice appended when available. Cleared when the next
    /// action succeeds.
    /// </summary>
    public string ActionError
    {
        get => _actionError;
        private set
        {
            if (_actionError == value) return;
            this.RaiseAndSetIfChanged(ref _actionError, value);
            this.RaisePropertyChanged(nameof(HasActionError));
        }
    }

    public bool HasActionError => ActionError.Length > 0;

    async System.Threading.Tasks.Task Guarded(string pending, Func<System.Threading.Tasks.Task> action)
    {
        // Returns at once if any action is already pending, including one restored from the
        // parent's dictionary after a rebuild.
        if (IsActing) { return; }
        SetPending(pending);
        try
        {
            await action();
            ActionError = "";
        }
        catch (Exception ex)
        {
            // GetBaseException gives the innermost exception, so the message shown is the root
            // cause rather than a wrapper.
            var message = ex.GetBaseException().Message;
            // Exec-format and similar: append the actionable advice.
            var advice = _services.ExecFormatAdviceFor(message);
            // With advice, the row shows the message, a space, then the advice; otherwise the
            // message alone.
            ActionError = advice is null ? message : message + " " + advice;
        }
        finally
        {
            // Runs on success and on failure, so the pending label never outlives the call.
            SetPending(null);
        }
    }

    void SetPending(string? action)
    {
        // Rows built by Rebuild have a callback, which updates the shared dictionary and every row
        // with this id, this one included; rows without a callback set PendingAction locally.
        if (_onPendingChanged != null) _onPendingChanged(action);
        else PendingAction = action;
    }
}
