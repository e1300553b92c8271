/*
 * Code-behind for a clone-repository window. It builds item templates for the source, repository
 * and scope lists, then passes button, pointer and key events to the CloneRepoViewModel held in
 * DataContext, or to its Auth object when that is non-null. When the window opens, it focuses the
 * URL box and then awaits the view model's connection check. Closing is vetoed whenever Cancel
 * returns false. Every handler does nothing when DataContext is not that view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

public partial class CloneRepoDialog : Window
{
    public CloneRepoDialog()
    {
        InitializeComponent();
        // The source segments, repository rows and scope chips are built in code; the row
        // builder's markup extensions read a XAML service provider, so it gets a root one.
        SourcesList.ItemTemplate = new FuncDataTemplate<SourceOptionViewModel>((_, _) => BuildSourceButton());
        var services = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);
        RepoList.ItemTemplate = new FuncDataTemplate<RemoteRepoRowViewModel>((_, _) => (Control)RepoRowTemplate.Build_5(services));
        ScopesList.ItemsPanel = ScopesPanelTemplate;
        ScopesList.ItemTemplate = ScopeItemTemplate;

        Opened += async (_, _) =>
        {
            // Focus is set before the await, so typing can start while connections are being
            // checked.
            UrlBox.Focus();
            if (DataContext is CloneRepoViewModel vm)
                await vm.CheckConnectionsAsync();
        };
        Closing += (_, e) =>
        {
            // With no view model the close goes ahead; otherwise a false result from Cancel keeps
            // the window open.
            if (DataContext is CloneRepoViewModel vm && !vm.Cancel())
                e.Cancel = true;
        };
    }

    private CloneRepoViewModel? Vm => DataContext as CloneRepoViewModel;

    private void OnProviderClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ProviderTileViewModel p)
            Vm?.ProviderClicked(p);
    }

    private void OnSourceClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is SourceOptionViewModel o)
            Vm?.SelectSource(o.Id);
    }

    private void OnFixClick(object? sender, RoutedEventArgs e) => Vm?.FixWithProvider();

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // Close raises Closing, which calls Cancel a second time on this path.
        if (Vm?.Cancel() ?? true) Close();
    }

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Clone into",
            AllowMultiple = false
        });
        // An empty result leaves ParentDirectory unchanged, as does a folder with no local path.
        if (folders.Count == 1)
        {
            var path = folders[0].TryGetLocalPath();
            if (path is not null) vm.ParentDirectory = path;
        }
    }

    private async void OnCloneClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) await vm.CloneAsync();
    }

    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only presses whose source is the scrim itself cancel; presses on its children are
        // ignored.
        if (e.Source == Scrim) Vm?.Auth?.Cancel();
    }

    private void OnAuthCancelClick(object? sender, RoutedEventArgs e) => Vm?.Auth?.Cancel();

    private async void OnAuthConnectClick(object? sender, RoutedEventArgs e)
    {
        if (Vm?.Auth is { } a) await a.ConnectAsync();
    }

    private void OnCreateKeyClick(object? sender, RoutedEventArgs e) => Vm?.Auth?.OpenKeyPage();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape is handled here only while Auth is set, and then stops; otherwise the base window
        // gets the key.
        if (e.Key == Key.Escape && Vm?.Auth is { } a)
        {
            a.Cancel();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }
}
