/*
 * Creates the bare panels and buttons used in the tray popover's item templates; each call returns
 * a new control, and the buttons only get values once a template gives them a data item, since
 * every binding uses a property name resolved against that item's DataContext.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace BoxCar.App.Views;

public partial class TrayPopover : Window
{
    private partial class TemplateBuilders
    {
        public static Panel BuildHorizontalRowPanel()
        {
            // Lays out its children side by side with 6 units between them.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            return row;
        }

        /// <summary>One published port: a link that opens it in the browser.</summary>
        public static Control BuildPortButton()
        {
            var portBtn = new Button
            {
                Classes = { "link", "mono" },
                FontSize = 10,
            };
            // Display, OpenCommand and HasUrl are looked up on the port item.
            portBtn.Bind(ContentControl.ContentProperty, new Binding("Display"));
            portBtn.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            // A port without a URL still shows its Display text but cannot be clicked.
            portBtn.Bind(InputElement.IsEnabledProperty, new Binding("HasUrl"));
            return portBtn;
        }

        public static Panel BuildFormPanel()
        {
            // StackPanel defaults to vertical orientation, so this stacks form children top to
            // bottom.
            var panel = new StackPanel { Spacing = 5 };
            return panel;
        }

        public static Control BuildPromptButton()
        {
            var promptBtn = new Button
            {
                Classes = { "tray-prompt" },
            };
            // Resolves Text and PickCommand from each item's DataContext.
            promptBtn.Bind(ContentControl.ContentProperty, new Binding("Text"));
            promptBtn.Bind(Button.CommandProperty, new Binding("PickCommand"));
            return promptBtn;
        }
    }
}
