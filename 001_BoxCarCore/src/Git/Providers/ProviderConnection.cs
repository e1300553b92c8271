using System.Text.Json.Serialization;

namespace BoxCar.Core.Git.Providers;

/// <summary>
/// One stored link to a forge account — which provider, which host (a
/// self-hosted GitLab lives on a host of its own), and how to find its key.
/// The key itself is a secret: it goes through the existing <c>ISecretVault</c>
/// (<see cref="SecretKey"/>) and never into the general configuration.
/// </summary>
public sealed class ProviderConnection
{
    public string ProviderId { get; set; } = "";

    public string Host { get; set; } = "";

    /// <summary>The account login it connected as.</summary>
    public string Account { get; set; } = "";

    /// <summary>The git user for HTTPS remotes — a field per provider, not one
    /// hard-coded answer.</summary>
    public string Username { get; set; } = "";

    public DateTime ConnectedUtc { get; set; }

    /// <summary>Where the private key lives in <c>ISecretVault</c> — outside
    /// <c>boxcar.json</c>, so it never travels with the configuration.</summary>
    [JsonIgnore]
    public string SecretKey => SecretKeyFor(ProviderId, Host);

    /// <summary>
    /// Lower-cased and trimmed so that "GitLab", " gitlab.example.com" and "gitlab.example.com" map
    /// to one vault entry; the provider id is not trimmed.
    /// </summary>
    public static string SecretKeyFor(string providerId, string host) =>
        "git-provider/" + providerId.ToLowerInvariant() + "/" + host.Trim().ToLowerInvariant();

    /// <summary>
    /// Compares the provider id case-insensitively and leaves host comparison to
    /// GitProvider.HostMatches.
    /// </summary>
    public bool Matches(string providerId, string host) =>
        string.Equals(ProviderId, providerId, StringComparison.OrdinalIgnoreCase)
        && GitProvider.HostMatches(Host, host);
}
