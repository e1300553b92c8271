using ReactiveUI;
using BoxCar.Core;
using BoxCar.Core.Ai;
using BoxCar.Core.Models;

namespace BoxCar.App.ViewModels;

/// <summary>
/// One container row in the tray. Pressing the row opens the container in the main window;
/// IsPromptsOpen follows the popover's single open prompts menu.
/// </summary>
public sealed class TrayRowViewModel : ViewModelBase
{
    private readonly TrayPopoverViewModel _owner;
    private string _error = "";

    public TrayRowViewModel(AppServices services, TrayPopoverViewModel owner, ContainerInfo info)
    {
        _owner = owner;
        Info = info;
        // Rows are rebuilt when the engine goes down, so the stale flag is read once here.
        var stale = owner.IsStale;
        Tone = stale ? HealthTone.Idle : ContainerHealth.Tone(info);
        Failed = !stale && ContainerHealth.HasFailed(info);
        IsPulsing = !stale && ContainerHealth.IsStarting(info);
        IsStartAvailable = !stale && !info.IsRunning;
        IsStopAvailable = !stale && info.IsRunning;
        // The same rule as AgentHandoff.CanDebug: agents on, and a folder to open the agent in.
        IsDebugAgentAvailable = services.AgentsEnabled && info.ComposeWorkingDir is not null;
        DebugAgentName = AgentCatalog.Resolve(services.Settings.Current.DefaultAgent).DisplayName;
        PublishedPorts = info.Ports.Where(p => p.IsPublished).Select(p => new PortLinkViewModel(p)).ToList();
        Prompts = DebugPrompts.For(info, owner.HasSeenRunning(info.Id))
            .Select(text => new TrayPromptViewModel(owner, info, text)).ToList();

        OpenCommand = ReactiveCommand.Create(() => owner.OpenContainer(Info));
        StartCommand = ReactiveCommand.CreateFromTask(() => Act(() => services.Backend.StartContainerAsync(info.Id)));
        StopCommand = ReactiveCommand.CreateFromTask(() => Act(() => services.Backend.StopContainerAsync(info.Id)));
        RestartCommand = ReactiveCommand.CreateFromTask(() => Act(() => services.Backend.RestartContainerAsync(info.Id)));
        RemoveCommand = ReactiveCommand.Create(() => owner.OpenCleanup(info));
        DebugCommand = ReactiveCommand.Create(() => owner.TogglePrompts(info.Id));
    }

    public ContainerInfo Info { get; }
    public string Name => Info.Name;
    public string Image => Info.Image;
    public string Status => Info.Status;
    public HealthTone Tone { get; }
    public bool Failed { get; }
    public bool IsPulsing { get; }
    public bool IsStartAvailable { get; }
    public bool IsStopAvailable { get; }
    public bool IsDebugAgentAvailable { get; }
    public string DebugAgentName { get; }
    public IReadOnlyList<PortLinkViewModel> PublishedPorts { get; }
    public IReadOnlyList<TrayPromptViewModel> Prompts { get; }

    /// <summary>The last Start/Stop/Restart failure, shown under the status.</summary>
    public string Error
    {
        get => _error;
        private set
        {
            this.RaiseAndSetIfChanged(ref _error, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => Error.Length > 0;

    public ReactiveCommand<Unit, Unit> OpenCommand { get; }
    public ReactiveCommand<Unit, Unit> StartCommand { get; }
    public ReactiveCommand<Unit, Unit> StopCommand { get; }
    public ReactiveCommand<Unit, Unit> RestartCommand { get; }
    public ReactiveCommand<Unit, Unit> RemoveCommand { get; }
    public ReactiveCommand<Unit, Unit> DebugCommand { get; }
    public bool IsPromptsOpen => _owner.PromptsOpenFor == Info.Id;

    public void RefreshPromptsOpen() => this.RaisePropertyChanged(nameof(IsPromptsOpen));

    /// <summary>The store's refresh redraws the row; only a failure needs saying here.</summary>
    private async Task Act(Func<Task> action)
    {
        try
        {
            await action();
            Error = "";
        }
        catch (Exception ex)
        {
            Error = ex.GetBaseException().Message;
        }
    }
}
