using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using BoxCar.Core;
using BoxCar.Core.Models;

namespace BoxCar.App.Controls;

/// <summary>
/// One line of the Logs tab: its text split on its ANSI codes into runs, each in its colour and
/// weight, so no escape code shows.
/// </summary>
public sealed class LogRow(LogLine line)
{
    public LogLine Line { get; } = line;

    /// <summary>
    /// A new text block on every read, so each list container that shows the row owns its own.
    /// Named colours follow the theme's ANSI brushes; a run with no colour keeps the default
    /// foreground.
    /// </summary>
    public Control Display
    {
        get
        {
            var text = new TextBlock { Inlines = [] };
            foreach (var segment in AnsiParser.Parse(Line.Text))
            {
                var run = new Run(segment.Text);
                if (segment.Bold) run.FontWeight = FontWeight.Bold;
                if (segment.Color is { } color)
                {
                    if (color.StartsWith('#')) run.Foreground = new SolidColorBrush(Color.Parse(color));
                    else run.Bind(TextElement.ForegroundProperty, run.GetResourceObservable(BrushKey(color)));
                }
                text.Inlines.Add(run);
            }
            return text;
        }
    }

    /// <summary>
    /// The theme brush of an ANSI colour name. As in the terminal's palette, bright black and
    /// bright white take the muted and primary text brushes and the other brights their base colour.
    /// </summary>
    private static string BrushKey(string color)
    {
        var name = color.Replace("bright-", "");
        return color switch
        {
            "bright-black" => "Brush.Text.Muted",
            "bright-white" => "Brush.Text.Primary",
            _ => "Brush.Ansi." + char.ToUpperInvariant(name[0]) + name[1..],
        };
    }
}
