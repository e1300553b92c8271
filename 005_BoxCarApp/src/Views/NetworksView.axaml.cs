/*
 * Code-behind whose click handlers open modal dialogs over the hosting window, each given a view
 * model built from the view's or clicked row's data context.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

public partial class NetworksView : UserControl
{
    public NetworksView()
    {
        InitializeComponent();
    }

    private async void OnPruneClick(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not NetworksViewModel vm) return;
        // With no hosting Window there is no dialog owner, so the click does nothing.
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window is null) return;
        var dialog = new PruneDialog { DataContext = vm.CreatePruneViewModel() };
        await dialog.ShowDialog(window);
    }

    private async void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        // The clicked button's own data context supplies the row, so each row removes its own
        // network.
        if ((sender as Control)?.DataContext is not NetworkRowViewModel row) return;
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window is null) return;
        var dialog = new RemoveResourceDialog { DataContext = row.CreateRemoveViewModel() };
        await dialog.ShowDialog(window);
    }
}
