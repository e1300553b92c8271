/*
 * Cancel closes this window, while Confirm awaits ExecuteAsync on the PruneViewModel set as its
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

public partial class PruneDialog : Window
{
    public PruneDialog() => InitializeComponent();

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

    private async void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // A null DataContext or one of any other type makes Confirm do nothing.
        if (DataContext is not PruneViewModel viewModel)
            return;

        await viewModel.ExecuteAsync();
    }
}
