using ReactiveUI;
using BoxCar.Core.Models;

namespace BoxCar.App.ViewModels;

/// <summary>
/// One container row in the tray. Pressing the row opens the container in the main window;
/// IsPromptsOpen follows the popover's single open prompts menu.
/// </summary>
public sealed class TrayRowViewModel : ViewModelBase
{
    private readonly TrayPopoverViewModel _owner;

    public TrayRowViewModel(AppServices services, TrayPopoverViewModel owner, ContainerInfo info)
    {
        _owner = owner;
        Info = info;
        OpenCommand = ReactiveCommand.Create(() => owner.OpenContainer(Info));
    }

    public ContainerInfo Info { get; }
    public ReactiveCommand<Unit, Unit> OpenCommand { get; }
    public bool IsPromptsOpen => _owner.PromptsOpenFor == Info.Id;

    public void RefreshPromptsOpen() => this.RaisePropertyChanged(nameof(IsPromptsOpen));
}
