/*
 * Code-behind that opens modal dialogs for a volumes list: a prune dialog from the view's
 * VolumesViewModel, and a remove dialog from the clicked row's VolumeRowViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

public partial class VolumesView : UserControl
{
    public VolumesView()
    {
        InitializeComponent();
    }

    private async void OnPruneClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not VolumesViewModel vm) return;
        // ShowDialog needs an owner Window, so if the view is hosted by another kind of top level,
        // the click does nothing.
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        var dialog = new PruneDialog
        {
            DataContext = vm.CreatePruneViewModel()
        };
        // The handler stays suspended until the dialog closes.
        await dialog.ShowDialog(window);
    }

    private async void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        // The remove button is bound to the row (its DataContext).
        if ((sender as Control)?.DataContext is not VolumeRowViewModel row) return;
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        var dialog = new RemoveResourceDialog
        {
            DataContext = row.CreateRemoveViewModel()
        };
        await dialog.ShowDialog(window);
    }
}
