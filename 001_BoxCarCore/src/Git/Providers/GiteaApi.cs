/*
 * Reads the login behind a Gitea token and lists that user's repositories on a given host, always
 * over https under /api/v1. Listing fetches pages of 50 until a short page arrives, then orders
 * the whole list by update time, newest first.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace BoxCar.Core.Git.Providers;

/// <summary>
/// Gitea's v1 API; the token travels with the "token" scheme.
/// </summary>
public sealed class GiteaApi(HttpClient http) : ProviderApiBase(http)
{
    public override GitProvider Provider => GitProviderCatalog.Gitea;

    private static string ApiBase(string host) => "https://" + Host(host) + "/api/v1";

    protected override AuthenticationHeaderValue Authorize(ProviderKey key) =>
        new("token", key.Token);

    public override async Task<string> GetUsernameAsync(string host, ProviderKey key, CancellationToken ct)
    {
        var (doc, _) = await GetJsonAsync(ApiBase(host) + "/user", key, ct).ConfigureAwait(false);
        using (doc)
            return Str(doc.RootElement, "login") ?? "";
    }

    public override async Task<IReadOnlyList<RemoteRepository>> ListRepositoriesAsync(
        string host, ProviderKey key, CancellationToken ct)
    {
        var repos = new List<RemoteRepository>();
        // Pages start at 1, and the loop ends only through the break below.
        for (var page = 1; ; page++)
        {
            var (doc, _) = await GetJsonAsync(
                $"{ApiBase(host)}/user/repos?limit={50}&page={page}", key, ct).ConfigureAwait(false);
            using (doc)
            {
                var count = 0;
                foreach (var r in doc.RootElement.EnumerateArray())
                {
                    count++;
                    // A repository without an owner object gets an empty owner.
                    var owner = r.TryGetProperty("owner", out var o) ? Str(o, "login") ?? "" : "";
                    repos.Add(new RemoteRepository(
                        Owner: owner,
                        Name: Str(r, "name") ?? "",
                        Description: Str(r, "description"),
                        IsPrivate: Bool(r, "private"),
                        DefaultBranch: Str(r, "default_branch"),
                        UpdatedAt: When(r, "updated_at"),
                        CloneUrl: Str(r, "clone_url") ?? $"https://{Host(host)}/{owner}/{Str(r, "name")}.git"));
                }
                // A page of fewer than 50 is the last. With exactly 100 repositories, pages 1 and
                // 2 are full, and page 3 comes back empty and stops the loop.
                if (count < 50) break;
            }
        }
        // Repositories without an update time sort last, because they compare as
        // DateTimeOffset.MinValue.
        return repos.OrderByDescending(r => r.UpdatedAt ?? DateTimeOffset.MinValue).ToList();
    }
}
