using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BoxCar.Core.Secrets;

namespace BoxCar.Core.Git.Providers;

/// <summary>
/// The connections to code hosts, the tokens behind them, and the one
/// request the repository browser needs: the repositories a key can read.
/// </summary>
public sealed class GitProviderService : IDisposable
{
    private readonly SettingsStore _settings;
    private readonly ISecretStore _secrets;
    private readonly HttpClient _http;
    private readonly TimeProvider _clock;
    private readonly Dictionary<string, IGitProviderApi> _apis;

    public GitProviderService(
        SettingsStore settings,
        ISecretStore secrets,
        HttpMessageHandler handler = null,
        TimeProvider clock = null)
    {
        _settings = settings;
        _secrets = secrets;
        // A TimeProvider can be passed in so ConnectedUtc is fixed in tests.
        _clock = clock ?? TimeProvider.System;
        // One HttpClient serves every provider API and is disposed with this service.
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(30);
        // Keyed by provider id ignoring case, matching Find; two APIs sharing an id would make
        // ToDictionary throw.
        _apis = new IGitProviderApi[]
        {
            new GitHubApi(_http),
            new GitLabApi(_http),
            new BitbucketApi(_http),
            new AzureDevOpsApi(_http),
            new GiteaApi(_http),
        }.ToDictionary(a => a.Provider.Id, StringComparer.OrdinalIgnoreCase);
    }

    public string SecretStoreDescription => _secrets.Description;

    /// <summary>
    /// Throws KeyNotFoundException for a provider with no API in the table.
    /// </summary>
    public IGitProviderApi Api(GitProvider provider) => _apis[provider.Id];

    /// <summary>
    /// Reloads settings on every read, so each call sees what is saved now.
    /// </summary>
    public IReadOnlyList<ProviderConnection> Connections =>
        _settings.Reload().GitProviders.ToList();

    public ProviderConnection ConnectionFor(GitProvider provider) =>
        Connections.FirstOrDefault(c => string.Equals(c.ProviderId, provider.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The connection whose host is <paramref name="host"/>, for showing the
    /// repository tab a remote belongs under.
    /// </summary>
    public ProviderConnection ConnectionForHost(string host) =>
        Connections.FirstOrDefault(c => GitProvider.HostMatches(c.Host, host));

    /// <summary>
    /// Check a key against its host and save it, replacing any earlier
    /// connection to the same provider.
    /// </summary>
    public async Task<ProviderConnection> ConnectAsync(
        GitProvider provider, string host, string apiKey, string account, CancellationToken ct)
    {
        // A trailing slash is trimmed so "host/" and "host" store as one connection.
        host = host.Trim().TrimEnd('/');
        apiKey = apiKey.Trim();
        account = account.Trim();

        if (host.Length == 0)
            throw new ProviderAuthException("Enter the host to connect to.", false);
        if (apiKey.Length == 0)
            throw new ProviderAuthException($"Paste the {provider.Name} {provider.KeyName}.", false);
        if (provider.NeedsAccount && account.Length == 0)
            throw new ProviderAuthException(
                $"Enter the {provider.AccountLabel} the {provider.KeyName} belongs to.", false);

        // An account the provider does not ask for is stored empty: a
        // leftover value would save a connection that can never be used.
        if (!provider.NeedsAccount)
            account = "";

        // The key is checked against the host before anything is saved; a refused key throws here
        // and leaves the earlier connection as it was.
        string username = await Api(provider).GetUsernameAsync(host, new ProviderKey(apiKey, account), ct)
            .ConfigureAwait(false);

        var connection = new ProviderConnection
        {
            ProviderId = provider.Id,
            Host = host,
            Account = account,
            Username = username,
            ConnectedUtc = _clock.GetUtcNow().UtcDateTime,
        };

        // The token goes to the secret store before the settings entry, so a saved connection
        // never points at a secret that was never written.
        await _secrets.SetAsync(connection.SecretKey, apiKey, ct).ConfigureAwait(false);
        _settings.Update(s =>
        {
            // One connection per provider.
            s.GitProviders.RemoveAll(c => string.Equals(c.ProviderId, provider.Id, StringComparison.OrdinalIgnoreCase));
            s.GitProviders.Add(connection);
        });

        return connection;
    }

    public async Task DisconnectAsync(ProviderConnection connection, CancellationToken ct = default)
    {
        await _secrets.DeleteAsync(connection.SecretKey, ct).ConfigureAwait(false);
        // Removes by provider and host, where ConnectAsync removes by provider alone.
        _settings.Update(s => s.GitProviders.RemoveAll(c => c.Matches(connection.ProviderId, connection.Host)));
    }

    public async Task<ProviderKey> GetKeyAsync(ProviderConnection connection, CancellationToken ct = default)
    {
        // An empty string is treated like a missing secret.
        string key = await _secrets.GetAsync(connection.SecretKey, ct).ConfigureAwait(false);
        // A connection with no token behind it is a user without one.
        return key != null && key.Length > 0 ? new ProviderKey(key, connection.Account) : null;
    }

    /// <summary>
    /// True when the connection has a saved token: a quick local check
    /// rather than a round trip, used to draw the connected tabs.
    /// </summary>
    public async Task<bool> IsAliveAsync(ProviderConnection connection, CancellationToken ct = default) =>
        await GetKeyAsync(connection, ct).ConfigureAwait(false) != null;

    /// <summary>
    /// Every repository the key can read, recently pushed first.
    /// </summary>
    public async Task<IReadOnlyList<RemoteRepository>> ListRepositoriesAsync(
        ProviderConnection connection, CancellationToken ct = default)
    {
        GitProvider provider = GitProviderCatalog.Find(connection.ProviderId)
            ?? throw new ProviderAuthException($"Unknown provider {connection.ProviderId}.", false);
        ProviderKey key = await GetKeyAsync(connection, ct).ConfigureAwait(false)
            ?? throw new ProviderAuthException(
                $"The {provider.Name} {provider.KeyName} is no longer saved on this machine. Connect it again.", false);

        IReadOnlyList<RemoteRepository> repos;
        try
        {
            // Only a 401 sets KeyRejected; a 403 or other status keeps the saved key.
            repos = await Api(provider).ListRepositoriesAsync(connection.Host, key, ct).ConfigureAwait(false);
        }
        catch (ProviderAuthException ex) when (ex.KeyRejected)
        {
            // A key the host refused will never be accepted, so it is
            // cleared rather than re-sent on every refresh.
            await _secrets.DeleteAsync(connection.SecretKey, ct).ConfigureAwait(false);
            // The error is rethrown after clearing, so the caller still sees why the listing
            // failed.
            throw;
        }

        // Repositories with no date sort last, and ties fall back to full name ignoring case.
        return repos
            .OrderByDescending(r => r.UpdatedAt ?? DateTimeOffset.MinValue)
            .ThenBy(r => r.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The value git sends as its Authorization header for this
    /// connection's repositories, or null where the answer is "nothing".
    /// </summary>
    public async Task<string> CloneAuthorizationAsync(ProviderConnection connection, CancellationToken ct = default)
    {
        GitProvider provider = GitProviderCatalog.Find(connection.ProviderId);
        ProviderKey key = await GetKeyAsync(connection, ct).ConfigureAwait(false);
        // A connection whose provider is unknown or whose token is gone gives no header rather
        // than an error.
        if (provider == null || key == null)
            return null;

        // For example, user "oauth2" with token "abc" gives "Basic " plus base64 of "oauth2:abc".
        return AuthorizationHeader(provider, key.Token);
    }

    /// <summary>
    /// The Authorization header git must send for a clone.
    /// </summary>
    public static string AuthorizationHeader(GitProvider provider, string apiKey) =>
        "Basic " + Convert.ToBase64String(
            Encoding.UTF8.GetBytes(provider.GitUsername + ":" + apiKey));

    public void Dispose() => _http.Dispose();
}
