/*
 * Window code-behind that forwards button clicks to the GroupActionViewModel in DataContext and
 * closes with true or false for the ShowDialog caller.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

/// <summary>
/// Bulk min↔max dialog. Returns <c>true</c> from <see cref="Window.ShowDialog{TResult}"/>
/// when an action ran.
/// </summary>
public partial class GroupActionDialog : Window
{
    public GroupActionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Cancel always yields false, whatever selection was made.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);

    private void OnSelectAllClick(object? sender, RoutedEventArgs e)
    {
        // If DataContext is not a GroupActionViewModel, the click does nothing.
        if (DataContext is GroupActionViewModel vm)
        {
            vm.SelectAll();
        }
    }

    private void OnSelectNoneClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is GroupActionViewModel vm)
        {
            vm.SelectNone();
        }
    }

    private async void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not GroupActionViewModel vm)
        {
            return;
        }

        // If ExecuteAsync reports no change, the dialog stays open and returns no result yet.
        var changed = await vm.ExecuteAsync();
        if (changed)
        {
            Close(true);
        }
    }
}
