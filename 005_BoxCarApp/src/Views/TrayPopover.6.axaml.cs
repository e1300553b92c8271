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
        public static object BuildHorizontalRowPanel(IServiceProvider services)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            return row;
        }

        public static object BuildResetApproachButton(IServiceProvider services)
        {
            var resetBtn = new Button
            {
                Classes = { "link", "mono" },
                FontSize = 10,
            };
            // Bindings resolve by name against the inherited DataContext at runtime, so renaming
            // these view-model properties breaks them without any compile error.
            resetBtn.Bind(ContentControl.ContentProperty, new Binding("ResetApproachLabel"));
            resetBtn.Bind(Button.CommandProperty, new Binding("ResetApproachCommand"));
            // When CanResetApproach is false the button stays disabled even if the command could
            // run.
            resetBtn.Bind(InputElement.IsEnabledProperty, new Binding("CanResetApproach"));
            return resetBtn;
        }

        public static object BuildFormPanel(IServiceProvider services)
        {
            var panel = new StackPanel { Spacing = 5 };
            return panel;
        }

        public static object BuildPromptButton(IServiceProvider services)
        {
            var promptBtn = new Button
            {
                Classes = { "tray-prompt" },
            };
            // Resolves Text and RunCommand from each item's DataContext.
            promptBtn.Bind(ContentControl.ContentProperty, new Binding("Text"));
            promptBtn.Bind(Button.CommandProperty, new Binding("RunCommand"));
            return promptBtn;
        }
    }
}
