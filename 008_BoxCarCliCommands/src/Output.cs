using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using BoxCar.Core;

namespace BoxCar.Cli.Commands;

/// <summary>How every command prints: JSON for scripts, padded tables and short values for people.</summary>
internal static class Output
{
    /// <summary>camelCase like the MCP tools' replies, but compact: one JSON value per line, so a
    /// follow (logs -f, events -f) streams one parseable value per line. Quotes and &lt;&gt; stay
    /// readable: this is a terminal or a pipe, not HTML.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static void WriteJson(TextWriter w, object? value)
        => w.WriteLine(JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Json));

    /// <summary>Columns padded to their widest cell and two spaces apart; trailing blanks are trimmed.</summary>
    public static void WriteTable(TextWriter w, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        List<IReadOnlyList<string>> all = [headers, .. rows];
        var widths = headers.Select((_, i) => all.Max(r => i < r.Count ? r[i].Length : 0)).ToArray();
        foreach (var row in all)
        {
            w.WriteLine(string.Join("  ", row.Select((cell, i) => i < widths.Length ? cell.PadRight(widths[i]) : cell)).TrimEnd());
        }
    }

    /// <summary>Bytes in binary units, the way the app shows them: 1.5 GiB, 12.0 MiB, 512 B.</summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1L << 30 => (bytes / (double)(1L << 30)).ToString("0.0", CultureInfo.InvariantCulture) + " GiB",
        >= 1L << 20 => (bytes / (double)(1L << 20)).ToString("0.0", CultureInfo.InvariantCulture) + " MiB",
        >= 1L << 10 => (bytes / (double)(1L << 10)).ToString("0.0", CultureInfo.InvariantCulture) + " KiB",
        _ => $"{bytes} B",
    };

    /// <summary>How long ago, as the app shows it ("3h", "2d"); unknown is an empty cell.</summary>
    public static string Age(DateTimeOffset? when) => RelativeTime.Format(when, DateTimeOffset.UtcNow);

    /// <summary>The local time of day, for samples and events that are seconds apart.</summary>
    public static string Clock(DateTimeOffset t) => t.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
}
