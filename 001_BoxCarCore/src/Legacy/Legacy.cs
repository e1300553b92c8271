namespace BoxCar.Core.Legacy;

/// <summary>Legacy BOXCAR_* env handling.</summary>
public static class LegacyEnv
{
    public const string Prefix = "BOXCAR_";

    public static string? Get(string suffix) =>
        Get(suffix, Environment.GetEnvironmentVariable);

    /// <summary>Testable overload — pass a custom env lookup.</summary>
    public static string? Get(string suffix, Func<string, string?> environment)
    {
        string? current = environment(Prefix + suffix);
        // An empty current-prefix value counts as unset, so the legacy DOCKERIZIT_ variable is
        // consulted and may itself return null.
        if (!string.IsNullOrEmpty(current)) return current;
        return environment("DOCKERIZIT_" + suffix);
    }

    /// <summary>
    /// Only the exact string "1" turns a flag on; "true" or "yes" read as off.
    /// </summary>
    public static bool IsOn(string suffix) => Get(suffix) == "1";
}

/// <summary>One-time legacy data migration.</summary>
public static class LegacyMigration
{
    /// <summary>Picks which data root to use: the explicit directory if given, else the current
    /// root if it exists, else moves the legacy root to the current location. Falls back to the
    /// legacy root if the move fails.</summary>
    internal static string ResolveDataRoot(string? explicitDir, string currentRoot, string legacyRoot)
    {
        if (!string.IsNullOrEmpty(explicitDir)) return explicitDir!;
        try
        {
            // An existing current root always wins, so a leftover legacy folder is never merged
            // into it.
            if (Directory.Exists(currentRoot)) return currentRoot;
            if (!Directory.Exists(legacyRoot)) return currentRoot;
            // Directory.Move needs the destination's parent to exist but fails if the destination
            // itself exists.
            Directory.CreateDirectory(Path.GetDirectoryName(currentRoot)!);
            Directory.Move(legacyRoot, currentRoot);
            return currentRoot;
        }
        catch
        {
            try
            {
                // A failed move leaves the legacy folder in place, so data stays reachable from
                // there.
                if (Directory.Exists(legacyRoot)) return legacyRoot;
            }
            catch { }
            return currentRoot;
        }
    }

    /// <summary>Removes the legacy `# Added by Dockerizit:` PATH block from shell profiles.</summary>
    public static void RemoveLegacyProfilePath(string home)
    {
        foreach (string name in new[] { ".zprofile", ".bash_profile" })
        {
            string file = Path.Combine(home, name);
            try
            {
                // Each profile is handled on its own; a read or write failure on one never stops
                // the other.
                if (!File.Exists(file)) continue;
                string source = File.ReadAllText(file);
                string updated = StripLegacyBlock(source);
                // Rewriting only on change leaves untouched profiles with their original
                // timestamps.
                if (updated != source) File.WriteAllText(file, updated);
            }
            catch { }
        }
    }

    internal static string StripLegacyBlock(string profile)
    {
        // Splitting on '\n' alone keeps any '\r' on the line, so a CRLF export line still matches
        // by prefix.
        string[] lines = profile.Split('\n');
        var kept = new List<string>(lines.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].StartsWith("# Added by Dockerizit:", StringComparison.Ordinal))
            {
                // Also drop the export PATH line that follows it, if it points into ~/.dockerizit/bin.
                if (i + 1 < lines.Length
                    && lines[i + 1].StartsWith("export PATH=", StringComparison.Ordinal)
                    && lines[i + 1].Contains(".dockerizit", StringComparison.Ordinal))
                    i++;
                // Also drop a single blank line right above the marker.
                if (kept.Count > 0 && kept[^1].Length == 0) kept.RemoveAt(kept.Count - 1);
                continue;
            }
            kept.Add(lines[i]);
        }
        // Joining with '\n' keeps a trailing newline, because the split produced a final empty
        // entry.
        return string.Join('\n', kept);
    }
}
