namespace BoxCar.Core.Git;

/// <summary>
/// What the toolbar shows about the checkout on disk. Every field is observed, not
/// configured: the branch is HEAD, the last commit is what Git recorded.
/// </summary>
/// <param name="DirtyCount">Tracked changes plus untracked files (not commits).</param>
public sealed record GitStatusResult(
    string? Branch,
    string? Oid,
    string? Upstream,
    int? Ahead,
    int? Behind,
    int DirtyCount);

/// <param name="Time">Committer date as Git reports it — the last change on HEAD,
/// not the moment it was read.</param>
public sealed record GitCommitResult(string ShortSha, DateTimeOffset Time, string Subject);

public static class GitParsing
{
    /// <summary>
    /// Parse <c>git status --porcelain=v2 --branch</c>. Every field defaults to empty,
    /// so a repo with no commits, a detached HEAD, or no upstream still parses rather
    /// than throwing.
    /// </summary>
    public static GitStatusResult ParseStatus(string stdout)
    {
        string? branch = null;
        string? oid = null;
        string? upstream = null;
        int? ahead = null;
        int? behind = null;
        var dirty = 0;

        // Splitting only on '\n' leaves a trailing '\r' on CRLF output. The header values are
        // trimmed, and the entry test reads only the first character.
        foreach (var line in stdout.Split('\n'))
        {
            if (line.StartsWith("# branch.head ", StringComparison.Ordinal))
            {
                var value = line["# branch.head ".Length..].Trim();
                // A detached HEAD reports "(detached)" and becomes a null branch, not a branch
                // with that literal name.
                branch = value == "(detached)" ? null : value;
            }
            else if (line.StartsWith("# branch.oid ", StringComparison.Ordinal))
            {
                var value = line["# branch.oid ".Length..].Trim();
                // "(initial)" means no commit exists yet, so there is no oid.
                oid = value == "(initial)" ? null : value;
            }
            else if (line.StartsWith("# branch.upstream ", StringComparison.Ordinal))
            {
                upstream = line["# branch.upstream ".Length..].Trim();
            }
            else if (line.StartsWith("# branch.ab ", StringComparison.Ordinal))
            {
                // The line has the form "+3 -1". A malformed count leaves the corresponding value
                // null instead of zero.
                foreach (var part in line["# branch.ab ".Length..].Trim().Split(' '))
                {
                    if (part.StartsWith('+') && int.TryParse(part[1..], out var a))
                    {
                        ahead = a;
                    }
                    else if (part.StartsWith('-') && int.TryParse(part[1..], out var b))
                    {
                        behind = b;
                    }
                }
            }
            else if (line.Length > 0 && line[0] is '1' or '2' or '?' or 'u')
            {
                // 1/2 ordinary + rename entries, ? untracked, u unmerged.
                dirty++;
            }
        }

        return new GitStatusResult(branch, oid, upstream, ahead, behind, dirty);
    }

    /// <summary>
    /// Parse <c>git log -1 --format=%h%x1f%ct%x1f%s</c>. Unit-separated rather than
    /// tab-separated so a subject containing a tab can't shift the columns. Returns
    /// null at an unborn HEAD, which has no commit yet.
    /// </summary>
    public static GitCommitResult? ParseLastCommit(string stdout)
    {
        // Splitting on U+001F means a subject containing the separator would itself be cut. Only
        // parts[2] is used, so any extra parts are dropped.
        var parts = stdout.Trim().Split('\u001f');
        if (parts.Length < 3 || parts[0].Length == 0)
        {
            return null;
        }

        if (!long.TryParse(parts[1], out var seconds))
        {
            return null;
        }

        // The %ct output is Unix seconds in UTC, so the resulting offset is zero.
        return new GitCommitResult(parts[0], DateTimeOffset.FromUnixTimeSeconds(seconds), parts[2]);
    }

    /// <summary>
    /// Compare two remotes irrespective of how they're spelled, so an SSH clone still
    /// matches a catalogue entry that lists the HTTPS form. Normalising to the HTTPS URL
    /// is the one canonical form — converting straight to git@ would need a host
    /// allow-list for self-hosted remotes, which we don't have.
    /// </summary>
    public static string? NormalizeRemoteUrl(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                return null;
            }

            // Drop userinfo first — a URL can carry `https://token@host/…`, so a suffix
            // match alone would miss it and a token would leak into the "repo" string.
            return StripGitSuffix($"https://{uri.Host}{uri.AbsolutePath}");
        }

        if (trimmed.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                return null;
            }

            return StripGitSuffix($"https://{uri.Host}{uri.AbsolutePath}");
        }

        // scp form is `user@host:path` and nothing else. Anchoring on the `@` rules out
        // git's local paths — a Windows drive letter like `C:` or a POSIX absolute one —
        // before a `:` can be misread as scp.
        var at = trimmed.IndexOf('@');
        var colon = trimmed.IndexOf(':');
        // A '@' that appears only after the colon is not treated as scp form and falls through to
        // null.
        if (at > 0 && colon > at)
        {
            var host = trimmed[(at + 1)..colon];
            // Leading slashes are removed so that "git@h:/o/r" and "git@h:o/r" normalise to the
            // same URL.
            var path = trimmed[(colon + 1)..].TrimStart('/');
            if (host.Length == 0 || path.Length == 0)
            {
                return null;
            }

            return StripGitSuffix($"https://{host}/{path}");
        }

        // Plain file:// remotes have no meaningful comparison here.
        return null;
    }

    /// <summary>
    /// Whether <paramref name="child"/> is the same directory as <paramref name="parent"/>
    /// or somewhere beneath it — lexical, after full normalisation, without touching the
    /// filesystem. Case-sensitive on Linux, where filesystems usually are; elsewhere two
    /// paths differing only in letter case are treated as the same directory.
    /// </summary>
    public static bool PathIsWithin(string parent, string child)
    {
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var parentFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        var childFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(child));
        if (string.Equals(parentFull, childFull, comparison))
        {
            return true;
        }

        // The appended separator stops "/a/bc" from counting as inside "/a/b"; a root such as "/"
        // already ends in one.
        return childFull.StartsWith(Path.EndsInDirectorySeparator(parentFull) ? parentFull : parentFull + Path.DirectorySeparatorChar, comparison);
    }

    private static string? StripGitSuffix(string s) =>
        s.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? s[..^4] : s;
}
