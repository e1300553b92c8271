using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BoxCar.App.Views;

public partial class CloneRepoDialog : Window
{
    /// <summary>
    /// Builds one source segment: a toggle-styled button with a glyph badge and a label,
    /// bound to the source item it represents.
    /// </summary>
    private Button BuildSourceButton()
    {
        var button = new Button();
        button.Classes.Add("seg");
        // The "on" class tracks the item's IsChecked.
        button.BindClass("on", new Binding("IsChecked"), null);
        button.Click += OnSourceClick;
        // The button's own DataContext is the source item, so CanEdit is read from the window's
        // DataContext; every segment is disabled while the dialog is busy.
        button.Bind(Button.IsEnabledProperty, new Binding("DataContext.CanEdit")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        button.Content = panel;

        var glyphBorder = new Border();
        glyphBorder.Classes.Add("seg-glyph");
        // Items without a glyph show only the label.
        glyphBorder.Bind(Border.IsVisibleProperty, new Binding("HasGlyph"));
        glyphBorder.Bind(Border.BorderBrushProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        panel.Children.Add(glyphBorder);

        var glyphText = new TextBlock { FontWeight = FontWeight.Bold };
        glyphText.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        // Resource observables keep the font following later resource changes.
        glyphText.Bind(TextBlock.FontFamilyProperty, glyphText.GetResourceObservable("Font.Mono"));
        glyphText.Bind(TextBlock.FontSizeProperty, glyphText.GetResourceObservable("Font.Size.Micro"));
        // Badge text and border follow the button's Foreground, so they change colour with the
        // button's state.
        glyphText.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        glyphBorder.Child = glyphText;

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        panel.Children.Add(label);

        return button;
    }
}
