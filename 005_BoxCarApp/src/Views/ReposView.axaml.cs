using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

/// <summary>
/// The Repos page. Row actions are <c>MenuFlyout</c>s whose commands live on the
/// view model. Add and Clone are a folder picker and a dialog that hand off to
/// the view model.
/// </summary>
public partial class ReposView : UserControl
{
    public ReposView() => InitializeComponent();

    /// <summary>
    /// Lets the view model refresh each time the page is shown.
    /// </summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Base runs first so the control is attached before the view model refreshes.
        base.OnAttachedToVisualTree(e);
        (DataContext as ReposViewModel)?.OnActivated();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        (DataContext as ReposViewModel)?.MenuGate.ReleaseAll();
        base.OnDetachedFromVisualTree(e);
    }

    // Hold the flyout in the gate while its menu is open, so its row isn't
    // rebuilt out from under it.
    private void OnRowMenuOpened(object? sender, EventArgs e)
    {
        // The flyout itself is the gate key; Closed must pass the same sender to Release it.
        if (sender != null) (DataContext as ReposViewModel)?.MenuGate.Hold(sender);
    }

    private void OnRowMenuClosed(object? sender, EventArgs e)
    {
        if (sender != null) (DataContext as ReposViewModel)?.MenuGate.Release(sender);
    }

    // Add a repo — a folder picker, handing the chosen path to the view model.
    private async void OnAddRepoClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReposViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var sel = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Add a git repository",
            AllowMultiple = false,
        });
        // Only a single picked folder with a local filesystem path is added; a cancelled picker
        // gives an empty list and does nothing.
        if (sel.Count == 1 && sel[0].TryGetLocalPath() is { } path)
            await vm.AddRepoAsync(path);
    }

    // Clone — opens the clone dialog with a view model made by the repos view model.
    private async void OnCloneRepoClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReposViewModel vm) return;
        // ShowDialog needs a Window owner; when the top level isn't one, clone does nothing.
        var top = TopLevel.GetTopLevel(this) as Window;
        if (top == null) return;
        var dialog = new CloneRepoDialog { DataContext = vm.CreateCloneViewModel() };
        await dialog.ShowDialog(top);
    }
}
