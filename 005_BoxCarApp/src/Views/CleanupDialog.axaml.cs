/*
 * Avalonia window that closes with a boolean result: Cancel gives false, while Delete runs the
 * bound cleanup view model and closes with true only when it reports success.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

/// <summary>The container clean-up dialog.</summary>
public partial class CleanupDialog : Window
{
    public CleanupDialog()
    {
        InitializeComponent();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
        => Close(false);

    private async void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ContainerCleanupViewModel vm)
        {
            return;
        }

        // A false result leaves the dialog open, so the user can retry or cancel.
        if (await vm.ExecuteAsync())
        {
            Close(true);
        }
    }
}
