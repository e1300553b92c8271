/*
 * Code-behind that keeps a detail column's width in step with the containers view model and routes
 * row and header clicks to it. Whenever the view attaches or its DataContext changes, Observe
 * moves a single PropertyChanged subscription to the current view model, and a change to Detail
 * resizes the column. A splitter drag writes the width back to the view model. Open row menus are
 * held in the view model's MenuGate and released on detach. Row presses select a row, and cleanup
 * and group-action clicks open modal dialogs owned by the window.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

public partial class ContainersView : UserControl
{
    /// <summary>
    /// The one view model currently subscribed to, or null once detached.
    /// </summary>
    private ContainersViewModel? _observed;

    public ContainersView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Observe(DataContext as ContainersViewModel);
        ApplyDetailWidth();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // A view track must never survive its view.
        _observed?.MenuGate.ReleaseAll();
        // Unsubscribing here stops later Detail changes from resizing a view that is no longer
        // shown.
        Observe(null);
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Observe(DataContext as ContainersViewModel);
        ApplyDetailWidth();
    }

    private void Observe(ContainersViewModel? vm)
    {
        // Attach and DataContext change can both report the same model, and this guard stops a
        // second subscription.
        if (ReferenceEquals(_observed, vm)) return;
        if (_observed != null) _observed.PropertyChanged -= OnViewModelPropertyChanged;
        _observed = vm;
        if (_observed != null) _observed.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ContainersViewModel.Detail)) ApplyDetailWidth();
    }

    // Lets the divider vanish completely when there's nothing to divide: with
    // no detail open, the list keeps every pixel it always had.
    private void ApplyDetailWidth()
    {
        // Index 2 is the detail column, so the grid must define at least three columns.
        ColumnDefinition detailColumn = Root.ColumnDefinitions[2];
        if (_observed?.Detail == null)
        {
            // The floor drops to zero so that the 360 set for an open detail doesn't keep a closed
            // column 360 pixels wide.
            detailColumn.MinWidth = 0;
            detailColumn.MaxWidth = double.PositiveInfinity;
            detailColumn.Width = new GridLength(0);
            return;
        }
        detailColumn.MinWidth = 360;
        detailColumn.MaxWidth = 900;
        // The stored width is held to 360–900 by the bounds above, so a saved 200 shows as 360.
        detailColumn.Width = new GridLength(_observed.DetailPaneWidth);
    }

    private void OnDetailSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        // After a drag the splitter has already written the new pixel width into the column, and
        // that value is what gets saved.
        _observed?.SaveDetailPaneWidth(Root.ColumnDefinitions[2].Width.Value);
    }

    private void OnRowMenuOpened(object? sender, EventArgs e)
    {
        // The menu instance is the key, so each Hold here pairs with a Release from the same menu
        // on close.
        if (sender != null && DataContext is ContainersViewModel vm) vm.MenuGate.Hold(sender);
    }

    private void OnRowMenuClosed(object? sender, EventArgs e)
    {
        if (sender != null && DataContext is ContainersViewModel vm) vm.MenuGate.Release(sender);
    }

    // Rows are plain Borders, not ListBoxItems: one press handler on the row
    // selects it.
    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ContainerRowViewModel row) return;
        if (DataContext is not ContainersViewModel vm) return;
        vm.Select(row);
    }

    private async void OnCleanupClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ContainerRowViewModel row) return;
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        CleanupDialog dialog = new() { DataContext = row.CreateCleanupViewModel() };
        await dialog.ShowDialog(window);
    }

    // Every header carries a menu; each of its actions opens a dialog for the
    // whole group.
    private async void OnGroupActionClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not string tag) return;
        if (item.DataContext is not GroupHeaderViewModel group) return;
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        // Any tag not listed, including "remove", falls through to Remove.
        GroupAction action = tag switch
        {
            "start" => GroupAction.Start,
            "stop" => GroupAction.Stop,
            "restart" => GroupAction.Restart,
            _ => GroupAction.Remove,
        };
        GroupActionDialog dialog = new() { DataContext = group.CreateActionViewModel(action) };
        await dialog.ShowDialog(window);
    }
}
