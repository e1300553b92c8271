using BoxCar.Core;
using BoxCar.Core.Models;

namespace BoxCar.Web;

/// <summary>
/// JSON shape of a single log line for the API/websocket: a timestamp,
/// stderr flag, and the ANSI-parsed segment list.
/// </summary>
public sealed record LogDto(
    DateTimeOffset? Time,
    bool StdErr,
    IReadOnlyList<AnsiSegment> Segments)
{
    /// <summary>
    /// The text is split into segments by AnsiParser, so clients receive colored segments instead
    /// of raw escape codes.
    /// </summary>
    public static LogDto From(LogLine line) => new(
        line.Timestamp,
        line.IsStdErr,
        AnsiParser.Parse(line.Text));
}
