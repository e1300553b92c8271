/*
 * Dialog window that calls Confirm on its EngineChoiceViewModel data context however it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

public partial class EngineChoiceDialog : Window
{
    public EngineChoiceDialog()
    {
        InitializeComponent();
        Closing += (_, _) => (DataContext as EngineChoiceViewModel)?.Confirm();
    }

    /// <summary>
    /// Continue only closes the window, and the Closing handler does the confirming.
    /// </summary>
    private void OnContinueClick(object? sender, RoutedEventArgs e) => Close();
}
