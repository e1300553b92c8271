/*
 * Builds, entirely in code, the visual tree for one container row of the tray popover. The tree is
 * a vertical stack holding the row and the debug panel beneath it. Every binding is a string path
 * such as Failed, Tone, Status, PublishedPorts or Prompts, so renaming a view-model property
 * silently breaks the matching binding. Theme brushes and fonts come from Resource. Item panels
 * and item templates come from the sibling builders BuildHorizontalRowPanel, BuildPortButton,
 * BuildFormPanel and BuildPromptButton. Pointer presses and menu open/close events are routed back
 * to the owning popover's handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BoxCar.App.Controls;
using BoxCar.App.ViewModels;
using BoxCar.Core;

namespace BoxCar.App.Views;

public partial class TrayPopover : Window
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Builds one container row of the popover and returns a root StackPanel with two
        /// children: the row itself and the "Debug with AI" panel beneath it. Every binding
        /// resolves against the row's TrayRowViewModel.
        /// </summary>
        public static Control BuildRow(TrayPopover owner)
        {
            var root = new StackPanel();

            // Container row
            var row = new Border();
            // Added first so the row sits above the debug section in the root's vertical stack.
            root.Children.Add(row);
            row.Classes.Add("tray-row");
            // Only the top edge gets a 1 px line, so each row is divided from the one above it
            // without doubling lines between rows.
            row.BorderThickness = new Thickness(0, 1, 0, 0);
            row.Bind(Border.BorderBrushProperty, Resource("Brush.Border.Subtle"));
            // Direct plus Bubble lets OnRowPressed see presses on the border itself and presses
            // bubbling up from descendants. Passing false for handledEventsToo means presses a
            // child already handled, such as a button click, never reach OnRowPressed.
            row.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(owner.OnRowPressed), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

            // A Panel overlays its children, so the wash added first fills the whole row behind
            // the grid drawn on top of it.
            var rowPanel = new Panel();
            row.Child = rowPanel;

            var wash = new Border();
            rowPanel.Children.Add(wash);
            wash.Classes.Add("tray-wash");
            // The "failed" class is added or removed as Failed changes, so styles can tint the
            // wash for failed containers.
            wash.BindClass("failed", new Binding("Failed"), null!);

            var grid = new Grid();
            rowPanel.Children.Add(grid);
            // ColumnDefinitions
            var columns = new ColumnDefinitions();
            // Capacity only presizes the list for the five columns that follow.
            columns.Capacity = 5;
            // Columns are a fixed 2 px edge, an auto-sized dot, name and image sharing leftover
            // width 15:9, and auto-sized actions. For example, 240 px left over gives the name 150
            // px and the image 90 px.
            columns.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(15, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(9, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;

            var edge = new Border();
            grid.Children.Add(edge);
            Grid.SetColumn(edge, 0);
            edge.Classes.Add("tray-edge");
            // The edge carries the same "failed" class as the wash, so both can change together.
            edge.BindClass("failed", new Binding("Failed"), null!);

            var dot = new StatusDot();
            grid.Children.Add(dot);
            Grid.SetColumn(dot, 1);
            dot.DotSize = 7;
            // With the 2 px edge column before it, this 32 px margin places the dot 34 px from the
            // row's left edge.
            dot.Margin = new Thickness(32, 0, 0, 0);
            dot.Bind(StatusDot.ToneProperty, new Binding("Tone"));
            dot.Bind(StatusDot.IsPulsingProperty, new Binding("IsPulsing"));

            // Name and status
            var nameColumn = new StackPanel();
            grid.Children.Add(nameColumn);
            Grid.SetColumn(nameColumn, 2);
            nameColumn.Spacing = 1;
            nameColumn.Margin = new Thickness(10, 9, 10, 9);
            nameColumn.VerticalAlignment = VerticalAlignment.Center;

            var nameText = new TextBlock();
            nameColumn.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.FontSize = 12.5;
            nameText.FontWeight = FontWeight.Medium;
            nameText.LetterSpacing = -0.06;
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.Bind(TextBlock.ForegroundProperty, Resource("Brush.Text.Primary"));

            var statusText = new TextBlock();
            nameColumn.Children.Add(statusText);
            // The status line takes "danger" while Failed and "warning" while IsPulsing. Its
            // tooltip repeats the full status because the visible text may be trimmed with an
            // ellipsis.
            statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
            statusText.FontSize = 10.5;
            statusText.Classes.Add("row-status");
            statusText.BindClass("danger", new Binding("Failed"), null!);
            statusText.BindClass("warning", new Binding("IsPulsing"), null!);
            statusText.Bind(ToolTip.TipProperty, new Binding("Status"));
            statusText.TextTrimming = TextTrimming.CharacterEllipsis;

            var errorText = new TextBlock();
            nameColumn.Children.Add(errorText);
            errorText.Bind(TextBlock.TextProperty, new Binding("Error"));
            errorText.FontSize = 10.5;
            // The error line collapses whenever HasError is false, so rows without errors keep a
            // two-line name column.
            errorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            errorText.Classes.Add("row-status");
            // Unlike the status line, "danger" is added statically here, so a shown error is
            // always styled as one.
            errorText.Classes.Add("danger");
            errorText.Bind(ToolTip.TipProperty, new Binding("Error"));
            errorText.TextTrimming = TextTrimming.CharacterEllipsis;

            // Image and ports
            var imageColumn = new StackPanel();
            grid.Children.Add(imageColumn);
            Grid.SetColumn(imageColumn, 3);
            imageColumn.Spacing = 1;
            imageColumn.Margin = new Thickness(0, 9, 10, 9);
            imageColumn.VerticalAlignment = VerticalAlignment.Center;

            var imageText = new TextBlock();
            imageColumn.Children.Add(imageText);
            imageText.Bind(TextBlock.TextProperty, new Binding("Image"));
            imageText.Classes.Add("mono");
            imageText.FontSize = 10;
            imageText.TextTrimming = TextTrimming.CharacterEllipsis;
            imageText.Bind(ToolTip.TipProperty, new Binding("Image"));
            imageText.Bind(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"));

            var ports = new ItemsControl();
            imageColumn.Children.Add(ports);
            ports.Bind(ItemsControl.ItemsSourceProperty, new Binding("PublishedPorts"));
            // The count of published ports drives the list's visibility, so the port list only
            // takes up space when there are ports to show.
            ports.Bind(Visual.IsVisibleProperty, new Binding("PublishedPorts.Count"));
            // Ports are laid out by the panel from BuildHorizontalRowPanel. Each PortLinkViewModel
            // item gets a fresh button from BuildPortButton, and the template arguments are
            // ignored, so the button picks up its item through the inherited data context.
            ports.ItemsPanel = new FuncTemplate<Panel?>(BuildHorizontalRowPanel);
            ports.ItemTemplate = new FuncDataTemplate<PortLinkViewModel>((_, _) => BuildPortButton());

            // Actions
            var actions = new StackPanel();
            grid.Children.Add(actions);
            Grid.SetColumn(actions, 4);
            actions.Orientation = Orientation.Horizontal;
            actions.Spacing = 5;
            actions.Margin = new Thickness(0, 0, 16, 0);
            actions.VerticalAlignment = VerticalAlignment.Center;

            var debugButton = new Button();
            actions.Children.Add(debugButton);
            debugButton.Classes.Add("tray-debug");
            // This button and the flyout's debug item show and hide on the same flag and run the
            // same DebugCommand.
            debugButton.Bind(Visual.IsVisibleProperty, new Binding("IsDebugAgentAvailable"));
            debugButton.Bind(Button.CommandProperty, new Binding("DebugCommand"));

            var debugContent = new StackPanel();
            debugButton.Content = debugContent;
            debugContent.Orientation = Orientation.Horizontal;
            debugContent.Spacing = 5;

            var debugLabel = new TextBlock();
            debugContent.Children.Add(debugLabel);
            debugLabel.Text = "Debug with AI";
            debugLabel.VerticalAlignment = VerticalAlignment.Center;

            var debugArrow = new TextBlock();
            debugContent.Children.Add(debugArrow);
            // The arrow is only decoration: this button has no flyout, so clicking anywhere on it
            // runs DebugCommand.
            debugArrow.Text = "▼";
            debugArrow.FontSize = 8;
            debugArrow.Opacity = 0.85;
            debugArrow.VerticalAlignment = VerticalAlignment.Center;

            var menuButton = new Button();
            actions.Children.Add(menuButton);
            menuButton.Classes.Add("tray-glyph");
            menuButton.Content = "⋯";
            // Clicking this button opens the MenuFlyout assigned to it further down.
            ToolTip.SetTip(menuButton, "Actions");

            // Flyout
            var menu = new MenuFlyout();
            menu.Placement = PlacementMode.BottomEdgeAlignedRight;
            // Opened and Closed both call back into the owning popover, so it can react while a
            // row menu is showing.
            menu.Opened += owner.OnRowMenuOpened;
            menu.Closed += owner.OnRowMenuClosed;

            var debugItem = new MenuItem();
            menu.Items.Add(debugItem);
            debugItem.Header = "Debug with AI";
            debugItem.Bind(Visual.IsVisibleProperty, new Binding("IsDebugAgentAvailable"));
            debugItem.Bind(MenuItem.CommandProperty, new Binding("DebugCommand"));
            ToolTip.SetTip(debugItem, "Hands this container's state, logs and repo to your default agent");

            var debugSeparator = new Separator();
            menu.Items.Add(debugSeparator);
            // The separator follows the debug item's visibility, so the menu never starts with a
            // stray divider when no agent is available.
            debugSeparator.Bind(Visual.IsVisibleProperty, new Binding("IsDebugAgentAvailable"));

            var startItem = new MenuItem();
            menu.Items.Add(startItem);
            startItem.Header = "Start";
            startItem.Bind(MenuItem.CommandProperty, new Binding("StartCommand"));
            // Start shows when IsStartAvailable is true. Stop and Restart both key off
            // IsStopAvailable, so Restart is offered only for containers that can be stopped.
            startItem.Bind(Visual.IsVisibleProperty, new Binding("IsStartAvailable"));

            var stopItem = new MenuItem();
            menu.Items.Add(stopItem);
            stopItem.Header = "Stop";
            stopItem.Bind(MenuItem.CommandProperty, new Binding("StopCommand"));
            stopItem.Bind(Visual.IsVisibleProperty, new Binding("IsStopAvailable"));

            var restartItem = new MenuItem();
            menu.Items.Add(restartItem);
            restartItem.Header = "Restart";
            restartItem.Bind(MenuItem.CommandProperty, new Binding("RestartCommand"));
            restartItem.Bind(Visual.IsVisibleProperty, new Binding("IsStopAvailable"));

            var removeSeparator = new Separator();
            // This separator has no visibility binding, so Remove is always set apart from the
            // lifecycle items above it.
            menu.Items.Add(removeSeparator);

            var removeItem = new MenuItem();
            menu.Items.Add(removeItem);
            removeItem.Header = "Remove…";
            removeItem.Bind(MenuItem.CommandProperty, new Binding("RemoveCommand"));
            ToolTip.SetTip(removeItem, "Remove this container, and choose what of its volumes, networks and image goes with it");
            // The error brush marks Remove as the destructive entry in the menu.
            removeItem.Bind(TemplatedControl.ForegroundProperty, Resource("Brush.Status.Error"));

            menuButton.Flyout = menu;

            // Debug with AI section
            var debugSection = new Border();
            // Added second, so the debug panel renders directly under the row inside the same root
            // stack.
            root.Children.Add(debugSection);
            // The whole debug panel shows only while this row's prompts are open, independent of
            // whether this row's debug agent is available.
            debugSection.Bind(Visual.IsVisibleProperty, new Binding("IsPromptsOpen"));
            debugSection.BorderThickness = new Thickness(0, 1, 0, 1);
            debugSection.Bind(Border.BorderBrushProperty, Resource("Brush.Accent.Subtle"));

            var sectionPanel = new Panel();
            debugSection.Child = sectionPanel;

            var accentWash = new Border();
            sectionPanel.Children.Add(accentWash);
            // The accent wash is the first child of an overlaying Panel, so it lies behind the
            // section content.
            accentWash.Classes.Add("accent-wash");

            var sectionContent = new StackPanel();
            sectionPanel.Children.Add(sectionContent);
            sectionContent.Spacing = 8;
            // The 34 px left margin matches the dot's offset (2 px edge plus 32 px margin), so the
            // kicker and prompts line up under the status dot.
            sectionContent.Margin = new Thickness(34, 10, 16, 13);

            var kicker = new TextBlock();
            sectionContent.Children.Add(kicker);
            kicker.Classes.Add("kicker");
            kicker.Text = "DEBUG WITH AI";
            kicker.Bind(TextBlock.ForegroundProperty, Resource("Brush.Accent.Bright"));

            var promptList = new ItemsControl();
            sectionContent.Children.Add(promptList);
            promptList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Prompts"));
            promptList.ItemsPanel = new FuncTemplate<Panel?>(BuildFormPanel);
            // Prompts are laid out by BuildFormPanel's panel. Each TrayPromptViewModel gets a new
            // button from BuildPromptButton that binds through its data context.
            promptList.ItemTemplate = new FuncDataTemplate<TrayPromptViewModel>((_, _) => BuildPromptButton());

            var hint = new TextBlock();
            sectionContent.Children.Add(hint);
            hint.FontSize = 10.5;
            hint.TextWrapping = TextWrapping.Wrap;
            hint.Bind(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"));

            // Inlines
            var opensRun = new Run();
            opensRun.Text = "Opens Terminal in";
            hint.Inlines.Add(opensRun);
            hint.Inlines.Add(" ");

            var agentRun = new Run();
            // Only the agent name is bound. Its mono font and bright accent colour set it apart
            // inside the otherwise static sentence.
            agentRun.Bind(Run.TextProperty, new Binding("DebugAgentName"));
            agentRun.Bind(TextElement.FontFamilyProperty, Resource("Font.Mono"));
            agentRun.Bind(TextElement.ForegroundProperty, Resource("Brush.Accent.Bright"));
            hint.Inlines.Add(agentRun);
            hint.Inlines.Add(" ");

            var briefRun = new Run();
            briefRun.Text = "with your default agent and a brief covering state, logs and the compose project.";
            hint.Inlines.Add(briefRun);

            // The caller receives the root stack holding the row and its debug panel, with no data
            // context set here, so the bindings resolve once it is assigned.
            return root;
        }
    }
}
