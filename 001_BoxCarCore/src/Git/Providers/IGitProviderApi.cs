namespace BoxCar.Core.Git.Providers;

/// <summary>
/// Per-provider API client; one implementation per host API. Every method takes its
/// credential explicitly — implementations neither store tokens nor know where the key came
/// from.
/// </summary>
public interface IGitProviderApi
{
    /// <summary>
    /// Provider identifies which host API this client implements, one implementation per provider.
    /// </summary>
    GitProvider Provider { get; }

    /// <summary>
    /// The key is passed on every call, so callers must supply it each time and handle a rejected
    /// credential per call.
    /// </summary>
    Task<string> GetUsernameAsync(
        string host, ProviderKey key, CancellationToken ct);

    Task<IReadOnlyList<RemoteRepository>> ListRepositoriesAsync(
        string host, ProviderKey key, CancellationToken ct);
}
