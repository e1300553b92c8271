/*
 * Copies a client registration snippet to the clipboard when its button is clicked, then reports
 * success through the settings view model's status text. The snippet comes from the clicked
 * button's Tag and the view model from DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using BoxCar.App.ViewModels;
using BoxCar.Core;

namespace BoxCar.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private async void OnCopyMcpSnippetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
        {
            return;
        }
        // Each button carries its own snippet in Tag, so one handler serves every client entry;
        // other senders are ignored.
        if (sender is not Button button || button.Tag is not McpClientSnippet snippet)
        {
            return;
        }

        // The clipboard is reached through the hosting top-level, so a detached view copies
        // nothing.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        await clipboard.SetTextAsync(snippet.Snippet);
        // Status is set only after the copy has been awaited.
        vm.McpCopyStatus = $"Copied the {snippet.ClientName} registration to the clipboard.";
    }
}
