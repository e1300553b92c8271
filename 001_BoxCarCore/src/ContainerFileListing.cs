namespace BoxCar.Core;

/// <summary>
/// Parses the output of <c>ls -lA</c>. Pure, so it can be unit tested without a container.
/// </summary>
/// <remarks>
/// <para>
/// GNU and BSD <c>ls</c> share this layout: permissions, link count, owner, group, size, date,
/// name. File names can contain spaces, so the name is split off the freeform remainder rather
/// than counted positionally. Devices show a <c>major,</c> column before the minor number, which
/// is why the date starts one token later when the size column ends in a comma.
/// </para>
/// </remarks>
public static class ContainerFileListing
{
    /// <summary>
    /// Directories sort first, then names case-insensitively; lines that don't parse are dropped
    /// rather than failing the listing.
    /// </summary>
    public static IReadOnlyList<ContainerFileEntry> Parse(string output)
    {
        var entries = new List<ContainerFileEntry>();

        foreach (var raw in output.Split('\n'))
        {
            // Splitting on '\n' alone leaves a trailing '\r' from CRLF output, which would
            // otherwise end up in the name.
            var line = raw.TrimEnd('\r');
            if (TryParseLine(line, out var entry))
            {
                entries.Add(entry!);
            }
        }

        return
        [
            .. entries
                .OrderByDescending(e => e.IsDirectory)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase),
        ];
    }

    private static bool TryParseLine(string line, out ContainerFileEntry? entry)
    {
        entry = null;
        if (line.Length == 0) return false;

        // "total 12" preamble and blanks aren't entries.
        if (line.StartsWith("total ", StringComparison.Ordinal)) return false;

        List<Token> tokens = Tokenize(line);
        // Seven tokens is the floor: mode, links, owner, group, size and at least the start of the
        // date.
        if (tokens.Count < 7) return false;

        var mode = tokens[0].Text;
        // A mode string like "drwxr-xr-x" is ten characters; anything shorter isn't a listing
        // line.
        if (mode.Length < 10) return false;

        ContainerFileKind kind = mode[0] switch
        {
            'd' => ContainerFileKind.Directory,
            'l' => ContainerFileKind.Symlink,
            '-' => ContainerFileKind.File,
            'b' or 'c' or 'p' or 's' => ContainerFileKind.Other,
            _ => ContainerFileKind.Other,
        };

        // The first character is the file type; anything else is noise, not a directory entry.
        if (mode[0] is not ('-' or 'b' or 'c' or 'd' or 'l' or 'p' or 's')) return false;

        // Tokens: 0 mode, 1 links, 2 owner, 3 group, then [size | major, minor], then date:
        // either "Mon DD HH:MM" or "Mon DD YYYY".
        var size = tokens[4];
        // Normal layout puts the date at token 5, e.g. "-rw-r--r-- 1 root root 42 Jan 5 10:00
        // a.txt".
        var dateStart = 5;

        // A comma terminates the major device number; the minor follows as its own token.
        if (size.Text.EndsWith(',') && tokens.Count > 5)
        {
            // For "crw-rw-rw- 1 root root 1, 3 Jan 5 10:00 null" the size token is "1," and the
            // date starts at token 6.
            dateStart++;
        }

        var dateEnd = dateStart + 3; // "Mon", "DD", "HH:MM" or "Mon", "DD", "YYYY"
        // The name token must exist after the three date tokens, so at least dateEnd + 1 tokens
        // are needed.
        if (tokens.Count <= dateEnd) return false;

        // Device lines fail to parse ("1,"), leaving bytes at 0; no size is reported for them.
        long.TryParse(size.Text, out var bytes);
        var modified = string.Join(' ', tokens.Skip(dateStart).Take(3).Select(t => t.Text));

        // The name is sliced from the original line at the token's offset, so runs of spaces
        // inside names survive.
        var rest = line[tokens[dateEnd].Start..];
        string? linkTarget = null;
        if (kind == ContainerFileKind.Symlink)
        {
            // Only the first " -> " splits name from target, so a target containing the arrow
            // stays whole.
            var arrow = rest.IndexOf(" -> ", StringComparison.Ordinal);
            if (arrow >= 0)
            {
                linkTarget = rest[(arrow + 4)..];
                rest = rest[..arrow];
            }
        }

        // A line whose name is empty after stripping the link target is not treated as an entry.
        if (rest.Length == 0) return false;

        entry = new ContainerFileEntry(rest, kind, bytes, mode, modified, linkTarget);
        return true;
    }

    /// <summary>Split a line into space-separated tokens, remembering where each began.</summary>
    private static List<Token> Tokenize(string line)
    {
        var tokens = new List<Token>();
        var i = 0;

        while (i < line.Length)
        {
            while (i < line.Length && line[i] == ' ') i++;
            // Consecutive spaces produce no empty tokens; only the space character separates, not
            // tabs.
            if (i >= line.Length) break;

            var start = i;
            while (i < line.Length && line[i] != ' ') i++;
            // Start records the offset in the line so the name can be recovered verbatim later.
            tokens.Add(new Token(line[start..i], start));
        }

        return tokens;
    }

    private readonly record struct Token(string Text, int Start);
}
