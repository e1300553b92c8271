using System.Collections.ObjectModel;
using System.Reactive;
using ReactiveUI;
using BoxCar.Core;
using BoxCar.Core.Models;

namespace BoxCar.App.ViewModels;

/// <summary>
/// One repo (or "other/standalone") section in the tray: a collapsed header with
/// a status dot and running count, expanding to its containers. Expanding or
/// collapsing updates the popover's collapsed-groups set.
/// </summary>
public sealed class TrayGroupViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly TrayPopoverViewModel _owner;
    private readonly ContainerGroup _group;
    private readonly int _running;
    private bool _isExpanded;

    public TrayGroupViewModel(AppServices services, TrayPopoverViewModel owner,
        ContainerGroup group, bool isExpanded)
    {
        _services = services;
        _owner = owner;
        _group = group;
        _isExpanded = isExpanded;
        // In stale mode every row is handled as down.
        Tone = owner.IsStale ? HealthTone.Idle : group.Tone;
        // This count drives both the summary and PowerLabel, so in stale mode the button offers
        // Start.
        _running = owner.IsStale ? 0 : group.Running;
        Summary = $"{_running}/{group.Total} running";
        foreach (var container in group.Containers)
            Rows.Add(new TrayRowViewModel(services, owner, container));

        PowerCommand = ReactiveCommand.CreateFromTask(PowerAsync);
        StartAllCommand = ReactiveCommand.Create(
            () => owner.OpenGroupAction(group, GroupAction.Start));
        StopAllCommand = ReactiveCommand.Create(
            () => owner.OpenGroupAction(group, GroupAction.Stop));
        RestartAllCommand = ReactiveCommand.Create(
            () => owner.OpenGroupAction(group, GroupAction.Restart));
        RemoveAllCommand = ReactiveCommand.Create(
            () => owner.OpenGroupAction(group, GroupAction.Remove));
    }

    public string Name => _group.Name;
    public string Summary { get; }
    public HealthTone Tone { get; }
    public bool SummaryIsError => Tone == HealthTone.Danger;

    /// <summary>
    /// Expand/collapse the group. Setting this writes the tray's persisted
    /// collapsed-groups set, so the header stays a dumb button.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Early return keeps the collapsed-groups set from being written when nothing changed.
            if (_isExpanded == value) return;
            this.RaiseAndSetIfChanged(ref _isExpanded, value);
            // The set stores collapsed groups, so the flag is inverted.
            _owner.SetGroupCollapsed(_group.Key, !value);
        }
    }

    /// <summary>Start when nothing in the group is running, otherwise stop.</summary>
    public string PowerLabel => _running <= 0 ? "Start" : "Stop";

    public ObservableCollection<TrayRowViewModel> Rows { get; } = new();

    public ReactiveCommand<Unit, Unit> PowerCommand { get; }
    public ReactiveCommand<Unit, Unit> StartAllCommand { get; }
    public ReactiveCommand<Unit, Unit> StopAllCommand { get; }
    public ReactiveCommand<Unit, Unit> RestartAllCommand { get; }
    public ReactiveCommand<Unit, Unit> RemoveAllCommand { get; }

    /// <summary>
    /// Group power button: if anything in the group is still running, stop the
    /// running ones; otherwise start the stopped ones. No confirmation — the
    /// refresh that follows is the feedback.
    /// </summary>
    private async Task PowerAsync()
    {
        // The direction is decided once from the count at construction, not from each container's
        // live state.
        var stopping = _running > 0;
        foreach (var container in _group.Containers)
        {
            // Each container is tried separately, so one failure does not stop the rest.
            try
            {
                if (stopping)
                {
                    // In stop mode, already-stopped containers are skipped; in start mode, running
                    // ones are.
                    if (container.IsRunning)
                        await _services.Backend.StopContainerAsync(container.Id);
                }
                else if (!container.IsRunning)
                {
                    await _services.Backend.StartContainerAsync(container.Id);
                }
            }
            catch { /* refresh will reflect reality */ }
        }
    }
}
