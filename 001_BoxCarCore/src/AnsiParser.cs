using System.Text.RegularExpressions;

namespace BoxCar.Core;

/// <summary>
/// A run of log text in one style. Color is an ANSI colour name ("red", "bright-green") for the
/// 16 basic colours, or "#rrggbb" for 256-colour and true-colour codes; null is the default colour.
/// </summary>
public sealed record AnsiSegment(string Text, string? Color = null, bool Bold = false);

/// <summary>Splits terminal output on its SGR escape codes, or strips every escape sequence.</summary>
public static partial class AnsiParser
{
    private static readonly string[] Names = ["black", "red", "green", "yellow", "blue", "magenta", "cyan", "white"];

    // CSI sequences (ESC [ params final) and OSC sequences (ESC ] ... BEL or ESC \).
    [GeneratedRegex(@"\x1b\[([0-9;?]*)([@-~])|\x1b\][^\x07\x1b]*(\x07|\x1b\\)")]
    private static partial Regex Escape();

    public static string Strip(string text) => Escape().Replace(text, "");

    public static IReadOnlyList<AnsiSegment> Parse(string text)
    {
        var segments = new List<AnsiSegment>();
        string? color = null;
        var bold = false;
        var at = 0;
        void Emit(int end)
        {
            if (end > at) segments.Add(new AnsiSegment(text[at..end], color, bold));
        }
        foreach (Match m in Escape().Matches(text))
        {
            Emit(m.Index);
            at = m.Index + m.Length;
            // Only SGR ("m") changes the style; cursor moves and OSC titles are dropped.
            if (m.Groups[2].Value != "m") continue;
            var codes = m.Groups[1].Value.Split(';').Select(c => int.TryParse(c, out var n) ? n : 0).ToArray();
            for (var i = 0; i < codes.Length; i++)
            {
                switch (codes[i])
                {
                    case 0: color = null; bold = false; break;
                    case 1: bold = true; break;
                    case 22: bold = false; break;
                    case 39: color = null; break;
                    case >= 30 and <= 37: color = Names[codes[i] - 30]; break;
                    case >= 90 and <= 97: color = "bright-" + Names[codes[i] - 90]; break;
                    case 38 when i + 2 < codes.Length && codes[i + 1] == 5:
                        color = Palette(codes[i + 2]); i += 2; break;
                    case 38 when i + 4 < codes.Length && codes[i + 1] == 2:
                        color = Hex(codes[i + 2], codes[i + 3], codes[i + 4]); i += 4; break;
                }
            }
        }
        Emit(text.Length);
        return segments;
    }

    // The xterm 256-colour palette: 16 basic colours, a 6x6x6 cube, then 24 greys.
    private static string Palette(int n)
    {
        if (n < 8) return Names[n];
        if (n < 16) return "bright-" + Names[n - 8];
        if (n < 232)
        {
            int Level(int v) => v == 0 ? 0 : 55 + v * 40;
            n -= 16;
            return Hex(Level(n / 36), Level(n / 6 % 6), Level(n % 6));
        }
        var grey = 8 + (Math.Min(n, 255) - 232) * 10;
        return Hex(grey, grey, grey);
    }

    private static string Hex(int r, int g, int b) =>
        $"#{Math.Clamp(r, 0, 255):x2}{Math.Clamp(g, 0, 255):x2}{Math.Clamp(b, 0, 255):x2}";
}
