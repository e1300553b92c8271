namespace BoxCar.Core.Git.Providers;

/// <summary>
/// A remote URL taken apart into what a provider actually cares about — the
/// host, and the owner/repo path — whichever of clone's three written forms
/// it came in (https, ssh:// or the scp <c>git@host:path</c>).
///
/// Host matters more than it looks: a self-hosted GitLab/Gitea has a host of
/// its own, so "is this GitLab?" cannot be answered from the URL shape alone.
/// </summary>
public sealed record RemoteUrl(string Host, string Owner, string Repo, bool IsSsh)
{
    /// <summary>owner/repo, the name a provider's repository lookup expects.</summary>
    public string FullName => Owner + "/" + Repo;

    /// <summary>Null when the address is not a git remote at all.</summary>
    public static RemoteUrl? Parse(string? raw)
    {
        var s = raw?.Trim() ?? "";
        if (s.Length == 0) return null;

        var q = s.IndexOfAny(['?', '#']);
        if (q >= 0) s = s[..q];

        // Only these four schemes count as URL form; anything else falls through to the scp-like
        // check.
        if (Uri.TryCreate(s, UriKind.Absolute, out var uri)
            && (uri.Scheme == "https" || uri.Scheme == "http"
             || uri.Scheme == "ssh"   || uri.Scheme == "git"))
        {
            if (uri.Host.Length == 0) return null;
            // Only ssh and git schemes set IsSsh; http and https do not.
            return Split(uri.Host, uri.AbsolutePath, isSsh: uri.Scheme is "ssh" or "git");
        }

        // git's own scp-like form: [user@]host:owner/repo — no scheme, no port.
        var at = s.IndexOf('@');
        var colon = s.IndexOf(':');
        // Takes a user before "@" only when it is non-empty, then needs a non-empty host before ":"
        // and something after it. A colon ahead of the "@" never matches.
        if (at != 0 && colon > at + 1 && colon < s.Length - 1)
            return Split(s[(at + 1)..colon], s[(colon + 1)..], isSsh: true);

        return null;
    }

    /// <summary>
    /// The last segment is the repository; everything before it is the owner,
    /// which GitLab takes as several levels (group/subgroup/project) rather
    /// than one.
    /// </summary>
    private static RemoteUrl? Split(string host, string path, bool isSsh)
    {
        var parts = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A single segment such as "/repo" is refused, because an owner is required.
        if (parts.Length < 2) return null;

        var repo = parts[^1];
        if (repo.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            repo = repo[..^4];
        // A last segment of exactly ".git" leaves an empty name and is refused.
        if (repo.Length == 0) return null;

        var owner = string.Join('/', parts[..^1]);
        // Only the host is lower-cased; owner and repository keep their case.
        return new RemoteUrl(host.ToLowerInvariant(), owner, repo, isSsh);
    }
}
