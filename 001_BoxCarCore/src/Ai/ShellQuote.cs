namespace BoxCar.Core.Ai;

/// <summary>
/// Embeds a string in a shell command line as exactly one literal argument. Two dialects:
/// POSIX single quotes accept every character except <c>'</c> itself, which closes the
/// string, emits an escaped quote, and reopens. For cmd.exe the argument is wrapped in
/// <c>"</c> with doubled interior <c>"</c>, and each <c>%</c> is doubled. Newlines cannot be
/// embedded for cmd.exe: it splits the command line there.
/// </summary>
public static class ShellQuote
{
    /// <summary>
    /// Example: it's becomes 'it'\''s', closing the quote, emitting an escaped quote, and
    /// reopening.
    /// </summary>
    public static string Posix(string value) =>
        "'" + value.Replace(@"'", @"'\''") + "'";

    public static string Cmd(string value)
    {
        // Both CR and LN are rejected, since either one would end the cmd.exe command line.
        if (value.Contains('\n') || value.Contains('\r'))
        {
            throw new ArgumentException(
                @"cmd.exe command lines cannot contain newlines.", nameof(value));
        }

        // Quotes are doubled before percent signs are; the two replacements touch disjoint
        // characters, so order does not change the result.
        return "\"" +
               value.Replace(@"""", @"""""")
                   .Replace(@"%", @"%%") +
               "\"";
    }

    /// <summary>cmd.exe on Windows, POSIX everywhere else.</summary>
    public static string ForCurrentPlatform(string value) =>
        OperatingSystem.IsWindows() ? Cmd(value) : Posix(value);
}
