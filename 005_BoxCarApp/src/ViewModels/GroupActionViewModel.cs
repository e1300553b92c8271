/*
 * Drives a dialog that applies one start, stop, restart or remove action to a chosen subset of a
 * group's containers. The constructor wraps each container in an item whose first selection
 * depends on the action and whose selection changes re-raise CanApply. ExecuteAsync sends the
 * selected ids to the backend concurrently, collects per-container failures into ErrorText, and
 * sets IsBusy around the run so CanApply and BusyText refresh. Labels, description and busy text
 * all come from Action.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BoxCar.Core.Models;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

public enum GroupAction { Start, Stop, Restart, Remove }

public sealed class GroupActionViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private bool _isBusy;
    private string _errorText = "";

    public GroupAction Action { get; }
    public string GroupName { get; }
    public IReadOnlyList<GroupActionItemViewModel> Items { get; }

    public string Title => $"{ActionLabel} containers in {GroupName}";

    /// <summary>
    /// Any value other than Start, Stop or Restart falls through to "Remove".
    /// </summary>
    public string ActionLabel => Action switch
    {
        GroupAction.Start => "Start",
        GroupAction.Stop => "Stop",
        GroupAction.Restart => "Restart",
        _ => "Remove",
    };

    public string Description => Action switch
    {
        GroupAction.Start => "Choose which containers to start. Stopped containers are pre-selected.",
        GroupAction.Stop => "Choose which containers to stop. Running containers are pre-selected.",
        GroupAction.Restart => "Choose which containers to restart. Running containers are pre-selected.",
        _ => "Choose which containers to remove. Removal is forced — running containers are stopped and removed.",
    };

    public bool IsDanger => Action == GroupAction.Remove;

    public string BusyText
    {
        get
        {
            // Counted on each read, so the text follows the selection when IsBusy changes; e.g. 3
            // selected for Stop gives "Stopping 3 containers. Each gets up to 10 seconds to
            // exit…".
            var selected = Items.Count(i => i.IsSelected);
            var noun = selected == 1 ? "1 container" : $"{selected} containers";
            return Action switch
            {
                GroupAction.Start => $"Starting {noun}…",
                GroupAction.Stop => $"Stopping {noun}. Each gets up to 10 seconds to exit…",
                GroupAction.Restart => $"Restarting {noun}. Each gets up to 10 seconds to exit…",
                _ => $"Removing {noun}…",
            };
        }
    }

    /// <summary>
    /// Computed rather than stored, so it relies on notifications from IsBusy's setter and from
    /// each item's selection callback.
    /// </summary>
    public bool CanApply => !IsBusy && Items.Any(i => i.IsSelected);

    public bool IsBusy
    {
        get => _isBusy;
        // CanApply and BusyText depend on the busy flag, so they are re-raised here; without this
        // the apply button would stay enabled during a run.
        private set
        {
            this.RaiseAndSetIfChanged(ref _isBusy, value);
            this.RaisePropertyChanged(nameof(CanApply));
            this.RaisePropertyChanged(nameof(BusyText));
        }
    }

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            this.RaiseAndSetIfChanged(ref _errorText, value);
            // HasError is derived from the text length, so it is re-raised with every text change.
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => ErrorText.Length > 0;

    public GroupActionViewModel(AppServices services, string groupName, GroupAction action, IReadOnlyList<ContainerInfo> containers)
    {
        _services = services;
        GroupName = groupName;
        Action = action;
        var items = new List<GroupActionItemViewModel>();
        // Each item gets a callback that re-raises CanApply, so toggling a checkbox enables or
        // disables applying.
        items.AddRange(containers.Select(c => new GroupActionItemViewModel(
            c, Preselect(c), () => this.RaisePropertyChanged(nameof(CanApply)))));
        Items = items;
    }

    /// <summary>
    /// Start preselects stopped containers, Stop and Restart preselect running ones, and Remove
    /// preselects none, so removal needs an explicit choice.
    /// </summary>
    private bool Preselect(ContainerInfo info) => Action switch
    {
        GroupAction.Start => !info.IsRunning,
        GroupAction.Stop or GroupAction.Restart => info.IsRunning,
        _ => false,
    };

    public void SelectAll()
    {
        foreach (var item in Items) item.IsSelected = true;
    }

    public void SelectNone()
    {
        foreach (var item in Items) item.IsSelected = false;
    }

    /// <summary>Runs the chosen action on every selected container in parallel. True when
    /// all succeeded; false (with <see cref="ErrorText"/> set) when any failed.</summary>
    public async Task<bool> ExecuteAsync()
    {
        var selected = Items.Where(i => i.IsSelected).ToList();
        // With nothing selected it returns false without touching IsBusy or ErrorText.
        if (selected.Count == 0) return false;

        IsBusy = true;
        // Clears the previous run's error before starting.
        ErrorText = "";
        var failed = new List<string>();
        try
        {
            // Each call has its own 10 s SIGTERM grace, so in parallel they all finish
            // within that window instead of queuing (N × 10 s).
            await Task.WhenAll(selected.Select(async item =>
            {
                // Exceptions are caught per container, so one failure is recorded as "name:
                // message" while the other calls carry on.
                try { await RunAsync(item.Info.Id); }
                catch (System.Exception ex)
                {
                    // The lambdas can complete concurrently, so the shared list is locked while
                    // adding.
                    lock (failed) failed.Add($"{item.Info.Name}: {ex.Message}");
                }
            }));
        }
        finally
        {
            // In finally so the busy state is cleared however the await ends.
            IsBusy = false;
        }

        if (failed.Count == 0) return true;
        // E.g. two failures during Stop give "Stop failed for:" followed by one "name: message"
        // line each.
        ErrorText = $"{ActionLabel} failed for:\n{string.Join("\n", failed)}";
        return false;
    }

    /// <summary>
    /// Remove passes true, matching the forced removal described to the user.
    /// </summary>
    private Task RunAsync(string id) => Action switch
    {
        GroupAction.Start => _services.Backend.StartContainerAsync(id),
        GroupAction.Stop => _services.Backend.StopContainerAsync(id),
        GroupAction.Restart => _services.Backend.RestartContainerAsync(id),
        _ => _services.Backend.RemoveContainerAsync(id, true),
    };
}
