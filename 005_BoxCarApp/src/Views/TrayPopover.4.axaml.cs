/*
 * Builds the tray popover's quick links as a wrapping panel of chip buttons; each chip shows its
 * item and clicking it runs the enclosing ItemsControl's OpenSectionCommand with that item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace BoxCar.App.Views;

public partial class TrayPopover : Window
{
    private static Panel CreateQuickLinksPanel() => new WrapPanel();

    private static Control CreateQuickLinkItem() => BuildChip();

    private static Button BuildChip()
    {
        var chip = new Button
        {
            Margin = new Thickness(0, 0, 5, 5),
        };
        chip.Classes.Add("tray-chip");
        chip.Bind(ContentControl.ContentProperty, new Binding());
        // The command comes from the nearest ItemsControl ancestor's DataContext, because the
        // chip's own DataContext is the item it displays.
        chip.Bind(Button.CommandProperty, new Binding("DataContext.OpenSectionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // Passing the item as the parameter lets one command serve every chip.
        chip.Bind(Button.CommandParameterProperty, new Binding());
        return chip;
    }
}
