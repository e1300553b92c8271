using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BoxCar.App.Controls;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

public partial class CloneRepoDialog : Window
{
    /// <summary>
    /// Every provider tile is wrapped in a button wired to this handler, so the sender is the
    /// button and the type check fails unless the handler is attached to a tile directly.
    /// </summary>
    private void OnProviderClick(object? sender, RoutedEventArgs e)
    {
        // With no view model as data context, the click does nothing.
        if (sender is ProviderTile tile)
            (DataContext as CloneRepoViewModel)?.SelectProvider(tile.ProviderId);
    }
}
