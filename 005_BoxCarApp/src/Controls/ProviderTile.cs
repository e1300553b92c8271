using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BoxCar.App.Controls;

/// <summary>
/// A git provider's icon tile: its glyph (or the start of its id) in a rounded square, filled with
/// the accent when connected and ringed while selected.
/// </summary>
public sealed class ProviderTile : Control
{
    public static readonly StyledProperty<string?> ProviderIdProperty =
        AvaloniaProperty.Register<ProviderTile, string?>(nameof(ProviderId));

    public static readonly StyledProperty<string?> GlyphProperty =
        AvaloniaProperty.Register<ProviderTile, string?>(nameof(Glyph));

    public static readonly StyledProperty<bool> IsConnectedProperty =
        AvaloniaProperty.Register<ProviderTile, bool>(nameof(IsConnected));

    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<ProviderTile, bool>(nameof(IsSelected));

    static ProviderTile() =>
        AffectsRender<ProviderTile>(ProviderIdProperty, GlyphProperty, IsConnectedProperty, IsSelectedProperty);

    public string? ProviderId { get => GetValue(ProviderIdProperty); set => SetValue(ProviderIdProperty, value); }
    public string? Glyph { get => GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public bool IsConnected { get => GetValue(IsConnectedProperty); set => SetValue(IsConnectedProperty, value); }
    public bool IsSelected { get => GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(36, 36);

    public override void Render(DrawingContext context)
    {
        var rect = new Rect(Bounds.Size).Deflate(1.5);
        var fill = Brush(IsConnected ? "Brush.Accent" : "Brush.Surface.Raised");
        var ring = IsSelected ? new Pen(Brush("Brush.Accent.Bright"), 3) : new Pen(Brush("Brush.Border"), 1);
        context.DrawRectangle(fill, ring, rect, 8, 8);

        var text = Glyph is { Length: > 0 } g ? g : (ProviderId ?? "")[..Math.Min(2, ProviderId?.Length ?? 0)].ToUpperInvariant();
        var layout = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: FontWeight.Bold), 13,
            Brush(IsConnected ? "Brush.Text.OnAccent" : "Brush.Text.Primary"));
        context.DrawText(layout, new Point((Bounds.Width - layout.Width) / 2, (Bounds.Height - layout.Height) / 2));
    }

    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : Brushes.Gray;
}
