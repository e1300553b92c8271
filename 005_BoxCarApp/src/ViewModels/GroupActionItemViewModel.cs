using BoxCar.Core.Models;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// One container, inside the start/stop/restart dialog. A view model rather
/// than a bare <see cref="ContainerInfo"/> so that each toggles independently:
/// putting the checkbox on the model would reach into Core, which has no
/// selection concept.
/// </summary>
public sealed class GroupActionItemViewModel : ViewModelBase
{
    private readonly Action _selectionChanged;
    private bool _isSelected;

    public ContainerInfo Info { get; }

    public GroupActionItemViewModel(ContainerInfo info, bool preselected, Action selectionChanged)
    {
        Info = info;
        // Written to the field directly so the initial value does not call the selection callback
        // during construction.
        _isSelected = preselected;
        _selectionChanged = selectionChanged;
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            this.RaiseAndSetIfChanged(ref _isSelected, value);
            // Called even when the value did not change, so the owner recounts on every set.
            _selectionChanged();
        }
    }
}
