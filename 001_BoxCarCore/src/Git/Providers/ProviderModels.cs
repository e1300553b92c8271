namespace BoxCar.Core.Git.Providers;

/// <summary>
/// A connected provider's private key, together with the account it belongs to.
/// </summary>
public sealed record ProviderKey(string Token, string Account = "");

/// <summary>
/// A repository as a provider reports it, normalised across providers.
/// </summary>
public sealed record RemoteRepository(
    string Owner,
    string Name,
    string? Description,
    bool IsPrivate,
    string? DefaultBranch,
    DateTimeOffset? UpdatedAt,
    string CloneUrl)
{
    /// <summary>The name a repository is known by inside its owner account.</summary>
    public string FullName => Owner + "/" + Name;
}

/// <summary>
/// A failed call to a provider's API. Carries whether the key itself was
/// refused, because that is the one case that means "this connection is
/// broken" rather than "the network is down".
/// </summary>
public sealed class ProviderAuthException(string message, bool keyRejected = false) : Exception(message)
{
    /// <summary>
    /// True only when the provider refused the key; false for every other failure.
    /// </summary>
    public bool KeyRejected { get; } = keyRejected;
}
