using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using BoxCar.App.Controls;
using BoxCar.App.ViewModels;
using BoxCar.Core;

namespace BoxCar.App.Views;

public partial class TrayPopover : Window
{
    private partial class XamlClosure_20
    {
        /// <summary>
        /// Builds the popover content for one container row and returns a root StackPanel with two
        /// children: the row itself and the "Debug with AI" panel beneath it. Every compiled
        /// binding resolves against the current DataContext, so the row's data must be a
        /// RuntimeHealth, the actions must come from a PortLinkMenuViewModel, and the panel must
        /// come from a TrayPopoverViewModel.
        /// </summary>
        public static unsafe object Build_8(IServiceProvider serviceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<TrayPopover> context = CreateContext(serviceProvider);
            var owner = context.RootObject;

            // Sets the target property on the shared context only while the binding is being
            // provided, then clears it. A later ProvideValue call must not see a stale target
            // property from an earlier binding.
            BindingBase Compiled(object targetProperty, IPropertyInfo property)
            {
                var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = targetProperty;
                BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            // Dynamic resource lookups follow theme changes at runtime. A key that is missing from
            // the resources leaves the property unset rather than failing here.
            BindingBase Resource(AvaloniaProperty targetProperty, string key)
            {
                var extension = new DynamicResourceExtension(key);
                context.ProvideTargetProperty = targetProperty;
                BindingBase binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            // Each accessor casts its target directly, so binding it against an object of a
            // different type throws an invalid cast instead of quietly yielding no value.
            var failed = new ClrPropertyInfo("Failed", static target => ((RuntimeHealth)target).Failed, null, typeof(bool));
            var tone = new ClrPropertyInfo("Tone", static target => ((RuntimeHealth)target).Tone, null, typeof(HealthTone));
            var isPulsing = new ClrPropertyInfo("IsPulsing", static target => ((RuntimeHealth)target).IsPulsing, null, typeof(bool));
            var name = new ClrPropertyInfo("Name", static target => ((RuntimeHealth)target).Name, null, typeof(string));
            var status = new ClrPropertyInfo("Status", static target => ((RuntimeHealth)target).Status, null, typeof(string));
            var error = new ClrPropertyInfo("Error", static target => ((RuntimeHealth)target).Error, null, typeof(string));
            var hasError = new ClrPropertyInfo("HasError", static target => ((RuntimeHealth)target).HasError, null, typeof(bool));
            var image = new ClrPropertyInfo("Image", static target => ((RuntimeHealth)target).Image, null, typeof(string));
            var details = new ClrPropertyInfo("runtime_details", static target => ((RuntimeHealth)target).runtime_details, null, typeof(IReadOnlyList<HealthDetail>));
            // Reading Count goes through runtime_details, so the accessor throws when that list is
            // null. The list must be non-null, even if empty, whenever this row is bound.
            var detailCount = new ClrPropertyInfo("runtime_details.Count", static target => ((RuntimeHealth)target).runtime_details.Count, null, typeof(int));
            var isDebugAgentAvailable = new ClrPropertyInfo("IsDebugAgentAvailable", static target => ((PortLinkMenuViewModel)target).IsDebugAgentAvailable, null, typeof(bool));
            var debugCommand = new ClrPropertyInfo("DebugCommand", static target => ((PortLinkMenuViewModel)target).DebugCommand, null, typeof(System.Windows.Input.ICommand));
            var startCommand = new ClrPropertyInfo("StartCommand", static target => ((PortLinkMenuViewModel)target).StartCommand, null, typeof(System.Windows.Input.ICommand));
            var isStartAvailable = new ClrPropertyInfo("IsStartAvailable", static target => ((PortLinkMenuViewModel)target).IsStartAvailable, null, typeof(bool));
            var stopCommand = new ClrPropertyInfo("StopCommand", static target => ((PortLinkMenuViewModel)target).StopCommand, null, typeof(System.Windows.Input.ICommand));
            var isStopAvailable = new ClrPropertyInfo("IsStopAvailable", static target => ((PortLinkMenuViewModel)target).IsStopAvailable, null, typeof(bool));
            var restartCommand = new ClrPropertyInfo("RestartCommand", static target => ((PortLinkMenuViewModel)target).RestartCommand, null, typeof(System.Windows.Input.ICommand));
            var removeCommand = new ClrPropertyInfo("RemoveCommand", static target => ((PortLinkMenuViewModel)target).RemoveCommand, null, typeof(System.Windows.Input.ICommand));
            var showDebugWithAI = new ClrPropertyInfo("ShowDebugWithAI", static target => ((TrayPopoverViewModel)target).ShowDebugWithAI, null, typeof(bool));
            var prompts = new ClrPropertyInfo("Prompts", static target => ((TrayPopoverViewModel)target).Prompts, null, typeof(IReadOnlyList<TrayPromptViewModel>));
            var debugAgentName = new ClrPropertyInfo("DebugAgentName", static target => ((TrayPopoverViewModel)target).DebugAgentName, null, typeof(string));

            // Each PushParent must be matched by a PopParent in reverse order. Parent-aware markup
            // extensions read the top of this stack, so one unbalanced push makes every later
            // element resolve against the wrong parent.
            context.IntermediateRoot = new StackPanel();
            var root = (StackPanel)context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            context.PushParent(root);

            // Container row
            var row = new Border();
            ((ISupportInitialize)row).BeginInit();
            root.Children.Add(row);
            context.PushParent(row);
            row.Classes.Add("tray-row");
            row.BorderThickness = new Thickness(0, 1, 0, 0);
            row.Bind(Border.BorderBrushProperty, Resource(Border.BorderBrushProperty, "Brush.Border.Subtle"));
            // The handler listens for both Direct and Bubble routing, so a press on any child of
            // the row (dot, text or links) reaches OnRowPressed. The final false means a press
            // another child has already handled is not delivered here.
            row.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(owner.OnRowPressed), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

            var rowPanel = new Panel();
            ((ISupportInitialize)rowPanel).BeginInit();
            row.Child = rowPanel;
            context.PushParent(rowPanel);

            // The wash is added to the Panel before the grid, so it draws underneath the row
            // content. Reversing these two adds would cover the text and buttons.
            var wash = new Border();
            ((ISupportInitialize)wash).BeginInit();
            rowPanel.Children.Add(wash);
            context.PushParent(wash);
            wash.Classes.Add("tray-wash");
            // The wash, the edge and the status line all take the "failed" class from the same
            // Failed flag, so they switch together.
            wash.BindClass("failed", Compiled("class:failed", failed), null);
            context.PopParent();
            ((ISupportInitialize)wash).EndInit();

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            rowPanel.Children.Add(grid);
            context.PushParent(grid);
            // ColumnDefinitions
            var columns = new ColumnDefinitions();
            // Five columns, in order: a 2-pixel edge strip, the dot, name and status, image and
            // ports, then the actions. The two star columns split the leftover width 15:9. For
            // example, 240 px left over after the fixed and auto columns gives 150 px to the name
            // and 90 px to the image.
            columns.Capacity = 5;
            columns.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(15, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(9, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;

            var edge = new Border();
            ((ISupportInitialize)edge).BeginInit();
            grid.Children.Add(edge);
            context.PushParent(edge);
            // Column indices below must stay in step with the definitions above. Inserting a
            // column shifts every later index.
            Grid.SetColumn(edge, 0);
            edge.Classes.Add("tray-edge");
            edge.BindClass("failed", Compiled("class:failed", failed), null);
            context.PopParent();
            ((ISupportInitialize)edge).EndInit();

            var dot = new StatusDot();
            ((ISupportInitialize)dot).BeginInit();
            grid.Children.Add(dot);
            context.PushParent(dot);
            Grid.SetColumn(dot, 1);
            dot.DotSize = 7;
            // The 32-pixel left margin lines the dot up under the 34-pixel left inset of the debug
            // panel's content further down.
            dot.Margin = new Thickness(32, 0, 0, 0);
            dot.Bind(StatusDot.ToneProperty, Compiled(StatusDot.ToneProperty, tone));
            dot.Bind(StatusDot.IsPulsingProperty, Compiled(StatusDot.IsPulsingProperty, isPulsing));
            context.PopParent();
            ((ISupportInitialize)dot).EndInit();

            // Name and status
            var nameColumn = new StackPanel();
            ((ISupportInitialize)nameColumn).BeginInit();
            grid.Children.Add(nameColumn);
            context.PushParent(nameColumn);
            Grid.SetColumn(nameColumn, 2);
            nameColumn.Spacing = 1;
            nameColumn.Margin = new Thickness(10, 9, 10, 9);
            nameColumn.VerticalAlignment = VerticalAlignment.Center;

            var nameText = new TextBlock();
            ((ISupportInitialize)nameText).BeginInit();
            nameColumn.Children.Add(nameText);
            context.PushParent(nameText);
            nameText.Bind(TextBlock.TextProperty, Compiled(TextBlock.TextProperty, name));
            nameText.FontSize = 12.5;
            nameText.FontWeight = FontWeight.Medium;
            nameText.LetterSpacing = -0.06;
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.Bind(TextBlock.ForegroundProperty, Resource(TextBlock.ForegroundProperty, "Brush.Text.Primary"));
            context.PopParent();
            ((ISupportInitialize)nameText).EndInit();

            var statusText = new TextBlock();
            ((ISupportInitialize)statusText).BeginInit();
            nameColumn.Children.Add(statusText);
            context.PushParent(statusText);
            statusText.Bind(TextBlock.TextProperty, Compiled(TextBlock.TextProperty, status));
            statusText.FontSize = 10.5;
            statusText.Classes.Add("row-status");
            statusText.BindClass("danger", Compiled("class:danger", failed), null);
            // Both "danger" and "warning" can be set at once if Failed and IsPulsing are both
            // true. Which colour wins then depends on the order of the styles, not on this code.
            statusText.BindClass("warning", Compiled("class:warning", isPulsing), null);
            // The tooltip repeats the full status text because the line itself is trimmed with an
            // ellipsis.
            statusText.Bind(ToolTip.TipProperty, Compiled(ToolTip.TipProperty, status));
            statusText.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)statusText).EndInit();

            var errorText = new TextBlock();
            ((ISupportInitialize)errorText).BeginInit();
            nameColumn.Children.Add(errorText);
            context.PushParent(errorText);
            errorText.Bind(TextBlock.TextProperty, Compiled(TextBlock.TextProperty, error));
            errorText.FontSize = 10.5;
            // The error line is visible only while HasError is true. It stays in the layout tree
            // either way, so hiding it removes its height from the column.
            errorText.Bind(Visual.IsVisibleProperty, Compiled(Visual.IsVisibleProperty, hasError));
            errorText.Classes.Add("row-status");
            // This "danger" class is fixed rather than bound, so the error line is always styled
            // as an error whenever it shows.
            errorText.Classes.Add("danger");
            errorText.Bind(ToolTip.TipProperty, Compiled(ToolTip.TipProperty, error));
            errorText.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)errorText).EndInit();

            context.PopParent();
            ((ISupportInitialize)nameColumn).EndInit();

            // Image and ports
            var imageColumn = new StackPanel();
            ((ISupportInitialize)imageColumn).BeginInit();
            grid.Children.Add(imageColumn);
            context.PushParent(imageColumn);
            Grid.SetColumn(imageColumn, 3);
            imageColumn.Spacing = 1;
            imageColumn.Margin = new Thickness(0, 9, 10, 9);
            imageColumn.VerticalAlignment = VerticalAlignment.Center;

            var imageText = new TextBlock();
            ((ISupportInitialize)imageText).BeginInit();
            imageColumn.Children.Add(imageText);
            context.PushParent(imageText);
            imageText.Bind(TextBlock.TextProperty, Compiled(TextBlock.TextProperty, image));
            imageText.Classes.Add("mono");
            imageText.FontSize = 10;
            imageText.TextTrimming = TextTrimming.CharacterEllipsis;
            imageText.Bind(ToolTip.TipProperty, Compiled(ToolTip.TipProperty, image));
            imageText.Bind(TextBlock.ForegroundProperty, Resource(TextBlock.ForegroundProperty, "Brush.Text.Muted"));
            context.PopParent();
            ((ISupportInitialize)imageText).EndInit();

            var ports = new ItemsControl();
            ((ISupportInitialize)ports).BeginInit();
            imageColumn.Children.Add(ports);
            context.PushParent(ports);
            ports.Bind(ItemsControl.ItemsSourceProperty, Compiled(ItemsControl.ItemsSourceProperty, details));
            // The count of runtime_details drives the list's visibility, so the port list only
            // takes up space when there are details to show.
            ports.Bind(Visual.IsVisibleProperty, Compiled(Visual.IsVisibleProperty, detailCount));
            // The items panel and the item templates are built lazily by the referenced builders
            // each time the list needs them, not here.
            ports.ItemsPanel = new ItemsPanelTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_9, context)
            };
            var portTemplate = new DataTemplate();
            context.PushParent(portTemplate);
            // The item template's DataType is PortLinkViewModel, while the list is bound to
            // runtime_details of type IReadOnlyList<HealthDetail>. Items that do not match the
            // DataType are not rendered with this template.
            portTemplate.DataType = typeof(PortLinkViewModel);
            portTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_10, context);
            context.PopParent();
            ports.ItemTemplate = portTemplate;
            context.PopParent();
            ((ISupportInitialize)ports).EndInit();

            context.PopParent();
            ((ISupportInitialize)imageColumn).EndInit();

            // Actions
            var actions = new StackPanel();
            ((ISupportInitialize)actions).BeginInit();
            grid.Children.Add(actions);
            context.PushParent(actions);
            Grid.SetColumn(actions, 4);
            actions.Orientation = Orientation.Horizontal;
            actions.Spacing = 5;
            actions.Margin = new Thickness(0, 0, 16, 0);
            actions.VerticalAlignment = VerticalAlignment.Center;

            var debugButton = new Button();
            ((ISupportInitialize)debugButton).BeginInit();
            actions.Children.Add(debugButton);
            context.PushParent(debugButton);
            debugButton.Classes.Add("tray-debug");
            // The inline debug button and the menu entry share both IsDebugAgentAvailable and
            // DebugCommand, so they appear and run together.
            debugButton.Bind(Visual.IsVisibleProperty, Compiled(Visual.IsVisibleProperty, isDebugAgentAvailable));
            debugButton.Bind(Button.CommandProperty, Compiled(Button.CommandProperty, debugCommand));

            var debugContent = new StackPanel();
            ((ISupportInitialize)debugContent).BeginInit();
            debugButton.Content = debugContent;
            debugContent.Orientation = Orientation.Horizontal;
            debugContent.Spacing = 5;

            var debugLabel = new TextBlock();
            ((ISupportInitialize)debugLabel).BeginInit();
            debugContent.Children.Add(debugLabel);
            debugLabel.Text = "Debug with AI";
            debugLabel.VerticalAlignment = VerticalAlignment.Center;
            ((ISupportInitialize)debugLabel).EndInit();

            var debugArrow = new TextBlock();
            ((ISupportInitialize)debugArrow).BeginInit();
            debugContent.Children.Add(debugArrow);
            debugArrow.Text = "▼";
            debugArrow.FontSize = 8;
            debugArrow.Opacity = 0.85;
            debugArrow.VerticalAlignment = VerticalAlignment.Center;
            ((ISupportInitialize)debugArrow).EndInit();

            ((ISupportInitialize)debugContent).EndInit();
            context.PopParent();
            ((ISupportInitialize)debugButton).EndInit();

            var menuButton = new Button();
            ((ISupportInitialize)menuButton).BeginInit();
            actions.Children.Add(menuButton);
            context.PushParent(menuButton);
            menuButton.Classes.Add("tray-glyph");
            menuButton.Content = "⋯";
            // The menu button has no command. It only opens its flyout.
            ToolTip.SetTip(menuButton, "Actions");

            // Flyout
            var menu = new MenuFlyout();
            context.PushParent(menu);
            menu.Placement = PlacementMode.BottomEdgeAlignedRight;
            // OnRowMenuOpened and OnRowMenuClosed are the owner's hooks for the menu's open state.
            // Both are attached, so each open is paired with a close.
            menu.Opened += owner.OnRowMenuOpened;
            menu.Closed += owner.OnRowMenuClosed;

            var debugItem = new MenuItem();
            ((ISupportInitialize)debugItem).BeginInit();
            menu.Items.Add(debugItem);
            context.PushParent(debugItem);
            debugItem.Header = "Debug with AI";
            debugItem.Bind(Visual.IsVisibleProperty, Compiled(Visual.IsVisibleProperty, isDebugAgentAvailable));
            debugItem.Bind(MenuItem.CommandProperty, Compiled(MenuItem.CommandProperty, debugCommand));
            ToolTip.SetTip(debugItem, "Hands this container's state, logs and repo to your default agent");
            context.PopParent();
            ((ISupportInitialize)debugItem).EndInit();

            var debugSeparator = new Separator();
            ((ISupportInitialize)debugSeparator).BeginInit();
            menu.Items.Add(debugSeparator);
            context.PushParent(debugSeparator);
            // This separator follows the debug availability, so no leading divider is left when
            // the debug entry is hidden.
            debugSeparator.Bind(Visual.IsVisibleProperty, Compiled(Visual.IsVisibleProperty, isDebugAgentAvailable));
            context.PopParent();
            ((ISupportInitialize)debugSeparator).EndInit();

            var startItem = new MenuItem();
            ((ISupportInitialize)startItem).BeginInit();
            menu.Items.Add(startItem);
            context.PushParent(startItem);
            startItem.Header = "Start";
            startItem.Bind(MenuItem.CommandProperty, Compiled(MenuItem.CommandProperty, startCommand));
            startItem.Bind(Visual.IsVisibleProperty, Compiled(Visual.IsVisibleProperty, isStartAvailable));
            context.PopParent();
            ((ISupportInitialize)startItem).EndInit();

            var stopItem = new MenuItem();
            ((ISupportInitialize)stopItem).BeginInit();
            menu.Items.Add(stopItem);
            context.PushParent(stopItem);
            stopItem.Header = "Stop";
            stopItem.Bind(MenuItem.CommandProperty, Compiled(MenuItem.CommandProperty, stopCommand));
            stopItem.Bind(Visual.IsVisibleProperty, Compiled(Visual.IsVisibleProperty, isStopAvailable));
            context.PopParent();
            ((ISupportInitialize)stopItem).EndInit();

            var restartItem = new MenuItem();
            ((ISupportInitialize)restartItem).BeginInit();
            menu.Items.Add(restartItem);
            context.PushParent(restartItem);
            restartItem.Header = "Restart";
            restartItem.Bind(MenuItem.CommandProperty, Compiled(MenuItem.CommandProperty, restartCommand));
            // Restart is shown under the same condition as Stop, so it appears only for a
            // container that can be stopped.
            restartItem.Bind(Visual.IsVisibleProperty, Compiled(Visual.IsVisibleProperty, isStopAvailable));
            context.PopParent();
            ((ISupportInitialize)restartItem).EndInit();

            // This separator and Remove have no visibility binding, so both always show, even when
            // every other entry is hidden.
            var removeSeparator = new Separator();
            ((ISupportInitialize)removeSeparator).BeginInit();
            menu.Items.Add(removeSeparator);
            ((ISupportInitialize)removeSeparator).EndInit();

            var removeItem = new MenuItem();
            ((ISupportInitialize)removeItem).BeginInit();
            menu.Items.Add(removeItem);
            context.PushParent(removeItem);
            removeItem.Header = "Remove…";
            removeItem.Bind(MenuItem.CommandProperty, Compiled(MenuItem.CommandProperty, removeCommand));
            ToolTip.SetTip(removeItem, "Remove this container, and choose what of its volumes, networks and image goes with it");
            // The error brush marks Remove as the destructive choice.
            removeItem.Bind(TemplatedControl.ForegroundProperty, Resource(TemplatedControl.ForegroundProperty, "Brush.Status.Error"));
            context.PopParent();
            ((ISupportInitialize)removeItem).EndInit();

            context.PopParent();
            // The flyout is assigned after the menu is popped off the parent stack, so the menu
            // button is again on top when its own PopParent runs.
            menuButton.Flyout = menu;
            context.PopParent();
            ((ISupportInitialize)menuButton).EndInit();

            context.PopParent();
            ((ISupportInitialize)actions).EndInit();

            context.PopParent();
            ((ISupportInitialize)grid).EndInit();

            context.PopParent();
            ((ISupportInitialize)rowPanel).EndInit();

            context.PopParent();
            ((ISupportInitialize)row).EndInit();

            // Debug with AI section
            var debugSection = new Border();
            ((ISupportInitialize)debugSection).BeginInit();
            root.Children.Add(debugSection);
            context.PushParent(debugSection);
            // The whole debug panel shows only while ShowDebugWithAI is true, independent of
            // whether this row's debug agent is available.
            debugSection.Bind(Visual.IsVisibleProperty, Compiled(Visual.IsVisibleProperty, showDebugWithAI));
            debugSection.BorderThickness = new Thickness(0, 1, 0, 1);
            debugSection.Bind(Border.BorderBrushProperty, Resource(Border.BorderBrushProperty, "Brush.Accent.Subtle"));

            var sectionPanel = new Panel();
            ((ISupportInitialize)sectionPanel).BeginInit();
            debugSection.Child = sectionPanel;
            context.PushParent(sectionPanel);

            // As with the row, the accent wash is added first so it sits behind the text.
            var accentWash = new Border();
            ((ISupportInitialize)accentWash).BeginInit();
            sectionPanel.Children.Add(accentWash);
            accentWash.Classes.Add("accent-wash");
            ((ISupportInitialize)accentWash).EndInit();

            var sectionContent = new StackPanel();
            ((ISupportInitialize)sectionContent).BeginInit();
            sectionPanel.Children.Add(sectionContent);
            context.PushParent(sectionContent);
            sectionContent.Spacing = 8;
            // This left inset matches the row's dot position, so the panel text lines up under the
            // status dot.
            sectionContent.Margin = new Thickness(34, 10, 16, 13);

            var kicker = new TextBlock();
            ((ISupportInitialize)kicker).BeginInit();
            sectionContent.Children.Add(kicker);
            context.PushParent(kicker);
            kicker.Classes.Add("kicker");
            kicker.Text = "DEBUG WITH AI";
            kicker.Bind(TextBlock.ForegroundProperty, Resource(TextBlock.ForegroundProperty, "Brush.Accent.Bright"));
            context.PopParent();
            ((ISupportInitialize)kicker).EndInit();

            var promptList = new ItemsControl();
            ((ISupportInitialize)promptList).BeginInit();
            sectionContent.Children.Add(promptList);
            context.PushParent(promptList);
            promptList.Bind(ItemsControl.ItemsSourceProperty, Compiled(ItemsControl.ItemsSourceProperty, prompts));
            promptList.ItemsPanel = new ItemsPanelTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_11, context)
            };
            var promptTemplate = new DataTemplate();
            context.PushParent(promptTemplate);
            promptTemplate.DataType = typeof(TrayPromptViewModel);
            promptTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_12, context);
            context.PopParent();
            promptList.ItemTemplate = promptTemplate;
            context.PopParent();
            ((ISupportInitialize)promptList).EndInit();

            var hint = new TextBlock();
            ((ISupportInitialize)hint).BeginInit();
            sectionContent.Children.Add(hint);
            context.PushParent(hint);
            hint.FontSize = 10.5;
            hint.TextWrapping = TextWrapping.Wrap;
            hint.Bind(TextBlock.ForegroundProperty, Resource(TextBlock.ForegroundProperty, "Brush.Text.Muted"));

            // Inlines
            var opensRun = new Run();
            ((ISupportInitialize)opensRun).BeginInit();
            opensRun.Text = "Opens Terminal in";
            ((ISupportInitialize)opensRun).EndInit();
            hint.Inlines.Add(opensRun);
            // The literal spaces sit between the runs because a Run does not add its own spacing.
            // Without them the agent name would run into the text around it.
            hint.Inlines.Add(" ");

            var agentRun = new Run();
            ((ISupportInitialize)agentRun).BeginInit();
            context.PushParent(agentRun);
            // The agent name is bound, so an empty DebugAgentName leaves a double space in the
            // sentence.
            agentRun.Bind(Run.TextProperty, Compiled(Run.TextProperty, debugAgentName));
            agentRun.Bind(TextElement.FontFamilyProperty, Resource(TextElement.FontFamilyProperty, "Font.Mono"));
            agentRun.Bind(TextElement.ForegroundProperty, Resource(TextElement.ForegroundProperty, "Brush.Accent.Bright"));
            context.PopParent();
            ((ISupportInitialize)agentRun).EndInit();
            hint.Inlines.Add(agentRun);
            hint.Inlines.Add(" ");

            var briefRun = new Run();
            ((ISupportInitialize)briefRun).BeginInit();
            briefRun.Text = "with your default agent and a brief covering state, logs and the compose project.";
            ((ISupportInitialize)briefRun).EndInit();
            hint.Inlines.Add(briefRun);

            context.PopParent();
            ((ISupportInitialize)hint).EndInit();

            context.PopParent();
            ((ISupportInitialize)sectionContent).EndInit();

            context.PopParent();
            ((ISupportInitialize)sectionPanel).EndInit();

            context.PopParent();
            ((ISupportInitialize)debugSection).EndInit();

            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            // Both children of root have been closed before it is returned, so the parent stack is
            // back to its starting depth.
            return root;
        }
    }
}
