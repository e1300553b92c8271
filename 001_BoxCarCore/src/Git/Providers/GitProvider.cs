namespace BoxCar.Core.Git.Providers;

/// <summary>
/// A git host BoxCar can hold a clone token for.
/// </summary>
public sealed record GitProvider(
    string Id,
    string Name,
    string Glyph,
    string DefaultHost,
    bool SupportsCustomHost,
    string KeyName,
    IReadOnlyList<string> ScopeLabels,
    string GitUsername,
    string KeyPage,
    string? AccountLabel = null)
{
    /// <summary>The key page URL with <c>{host}</c> filled in, falling back to <see cref="DefaultHost"/>.</summary>
    public string KeyPageFor(string host)
    {
        // Trimming first means "  host/ " becomes "host", and input that is only blanks or slashes
        // falls back to the default host.
        host = host.Trim().TrimEnd('/');
        return KeyPage.Replace("{host}", host.Length > 0 ? host : DefaultHost, StringComparison.Ordinal);
    }

    /// <summary>Host match ignoring case and a leading <c>www.</c>, since people type both.</summary>
    public bool IsDefaultHost(string host) => HostMatches(host, DefaultHost);

    public static bool HostMatches(string a, string b)
    {
        static string Norm(string h)
        {
            h = h.Trim().ToLowerInvariant();
            if (h.StartsWith("www.", StringComparison.Ordinal)) h = h[4..];
            return h;
        }
        return Norm(a) == Norm(b);
    }

    /// <summary>Whether this provider carries an account label.</summary>
    public bool NeedsAccount => AccountLabel is not null;
}
