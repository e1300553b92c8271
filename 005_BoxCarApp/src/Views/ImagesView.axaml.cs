/*
 * Opens modal prune and remove dialogs for images: each click handler checks its data context and
 * the hosting window, asks the matching view model for a dialog view model, and awaits the dialog;
 * if either check fails the click does nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

using BoxCar.App.ViewModels;

#pragma warning disable MVVMTK0045 // AOT compatibility

namespace BoxCar.App.Views;

public partial class ImagesView : UserControl
{
    public ImagesView()
    {
        this.InitializeComponent();
    }
    private async void OnPruneClick(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not ImagesViewModel images)
        {
            return;
        }

        // ShowDialog needs a Window owner, so a top level that is not a Window skips the dialog.
        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        PruneDialog dialog = new()
        {
            DataContext = images.CreatePruneViewModel(),
        };
        await dialog.ShowDialog(window);
    }

    private async void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        // The image to remove comes from the clicked control's own DataContext.
        if (sender is not Control { DataContext: ImageRowViewModel image })
        {
            return;
        }

        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        RemoveResourceDialog dialog = new()
        {
            DataContext = image.CreateRemoveViewModel(),
        };
        await dialog.ShowDialog(window);
    }
}
