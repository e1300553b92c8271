/*
 * Builds one row of the repository list in the clone dialog in code, returning a three-column
 * grid. The columns hold a selection mark, an owner/name title over an optional description, and a
 * metadata note beside a visibility badge. Text, visibility and style classes come from reflection
 * bindings on the row's data context, so the property names used here must exist on the item
 * model. Fonts and brushes are dynamic resources, so a resource change restyles existing rows.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace BoxCar.App.Views;

public partial class CloneRepoDialog : Window
{
    private static class RepoRowTemplate
    {
        /// <summary>
        /// Resolves every binding and resource through the supplied provider and hands back the
        /// grid as the row's root control.
        /// </summary>
        public static object Build_5(IServiceProvider provider)
        {
            // With "16,*,Auto", the mark gets a fixed 16 pixels and the badge column sizes to its
            // content. The middle column takes what remains, which is where the ellipsis trimming
            // below takes effect.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("16,*,Auto"),
                ColumnSpacing = 12
            };

            // Selection radio mark
            var radioPanel = new Panel { VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(radioPanel);
            Grid.SetColumn(radioPanel, 0);

            var ring = new Ellipse();
            radioPanel.Children.Add(ring);
            ring.Classes.Add("radio");
            // The ring toggles the "on" class while IsSelected is true, so styles targeting
            // "radio.on" decide the selected look.
            ring.BindClass("on", new ReflectionBindingExtension("IsSelected").ProvideValue(provider), null);

            var dot = new Ellipse();
            radioPanel.Children.Add(dot);
            dot.Classes.Add("radio-dot");
            // The inner dot is shown only while the row is selected, layered over the ring in the
            // same panel.
            dot.Bind(Visual.IsVisibleProperty, new ReflectionBindingExtension("IsSelected").ProvideValue(provider));

            // Owner / name and description
            var info = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(info);
            Grid.SetColumn(info, 1);

            var title = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            info.Children.Add(title);
            title.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("Font.Mono").ProvideValue(provider));
            title.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("Font.Size.Small").ProvideValue(provider));
            title.FontWeight = FontWeight.SemiBold;

            // Owner and name are runs in one TextBlock, so a single trimming ellipsis covers the
            // combined text while each part keeps its own brush and weight.
            var ownerRun = new Run();
            ownerRun.Bind(Run.TextProperty, new ReflectionBindingExtension("OwnerPrefix").ProvideValue(provider));
            ownerRun.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("Brush.Text.Muted").ProvideValue(provider));
            ownerRun.FontWeight = FontWeight.Medium;
            title.Inlines.Add(ownerRun);

            var nameRun = new Run();
            nameRun.Bind(Run.TextProperty, new ReflectionBindingExtension("Name").ProvideValue(provider));
            nameRun.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("Brush.Text.Primary").ProvideValue(provider));
            title.Inlines.Add(nameRun);

            var description = new TextBlock();
            info.Children.Add(description);
            description.Classes.Add("muted");
            description.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("Description").ProvideValue(provider));
            // When HasDescription is false the description is hidden and the StackPanel skips it,
            // so the row shrinks to the title line.
            description.Bind(Visual.IsVisibleProperty, new ReflectionBindingExtension("HasDescription").ProvideValue(provider));
            description.TextTrimming = TextTrimming.CharacterEllipsis;

            // Update note and visibility badge
            var meta = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(meta);
            Grid.SetColumn(meta, 2);

            var updated = new TextBlock();
            meta.Children.Add(updated);
            updated.Classes.Add("mono");
            updated.Classes.Add("muted");
            updated.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("Meta").ProvideValue(provider));
            updated.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("Font.Size.Micro").ProvideValue(provider));
            updated.VerticalAlignment = VerticalAlignment.Center;

            var badge = new Border();
            meta.Children.Add(badge);
            badge.Classes.Add("vis");
            // The "priv" class and the Visibility label are bound separately.
            badge.BindClass("priv", new ReflectionBindingExtension("IsPrivate").ProvideValue(provider), null);

            var badgeText = new TextBlock();
            badge.Child = badgeText;
            badgeText.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("Visibility").ProvideValue(provider));

            return grid;
        }
    }
}
