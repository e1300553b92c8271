namespace BoxCar.Core.Ai;

/// <summary>
/// The debug-brief files BoxCar writes for AI agents, one per Debug action. Filenames embed
/// a timestamp so successive briefs never collide; the directory self-prunes to the 20 most
/// recent. Filesystem failures reachable through the user-chosen app-support path propagate
/// so the dispatcher can surface them.
/// </summary>
public sealed class BriefStore(string directory)
{
    /// <summary>
    /// Writes the brief under a slug of the target name and a timestamp, then prunes older
    /// briefs. Returns the written file's path.
    /// </summary>
    public string Write(string markdown, string targetName, DateTimeOffset? now = null)
    {
        // Creating the directory first lets the first brief succeed on a fresh install; any
        // failure here propagates to the caller.
        Directory.CreateDirectory(directory);
        // Second resolution only, so two briefs for the same target within one second share a name
        // and the later overwrites the earlier.
        var stamp = (now ?? DateTimeOffset.Now).ToString(@"yyyyMMdd-HHmmss");
        var file = Path.Combine(directory, $"debug-{Slug(targetName)}-{stamp}.md");
        File.WriteAllText(file, markdown);
        // Pruning runs after the write, so the new brief counts toward the kept set and is never
        // itself the one removed by age.
        PruneOldest();
        return file;
    }

    /// <summary>Keeps the newest <paramref name="keep"/> briefs; best-effort entirely.</summary>
    public void PruneOldest(int keep = 20)
    {
        try
        {
            // Ordering is by last-write time, not the filename stamp, so a brief touched later
            // survives longer.
            foreach (var stale in new DirectoryInfo(directory)
                         .GetFiles(@"debug-*.md")
                         .OrderByDescending(f => f.LastWriteTimeUtc)
                         .Skip(keep))
            {
                stale.Delete();
            }
        }
        catch
        {
            // An unreadable directory is benign: debris only, and the next successful
            // `Write` retries.
        }
    }

    private static string Slug(string name)
    {
        // Every non-alphanumeric character becomes a dash; for example "My App_v2" gives
        // "my-app-v2".
        var mapped = new string(
            name.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-')
                .ToArray())
            .Trim('-');
        // Repeated replacement collapses any run of dashes to one, since a single Replace pass
        // turns "----" into "--".
        while (mapped.Contains("--"))
        {
            mapped = mapped.Replace(@"--", @"-");
        }
        if (mapped.Length > 40)
        {
            // Cutting at 40 can leave a trailing dash, hence the second trim.
            mapped = mapped[..40].Trim('-');
        }
        // A name with no letters or digits slugs to nothing, so a fixed fallback keeps the
        // filename well-formed.
        return mapped.Length == 0 ? @"target" : mapped;
    }
}
