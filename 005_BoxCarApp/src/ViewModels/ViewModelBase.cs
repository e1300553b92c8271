using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// Base of every view model: a ReactiveObject, with the unqualified RaisePropertyChanged the
/// dialogs call.
/// </summary>
public abstract class ViewModelBase : ReactiveObject
{
    protected void RaisePropertyChanged(string? propertyName) =>
        IReactiveObjectExtensions.RaisePropertyChanged(this, propertyName);
}
