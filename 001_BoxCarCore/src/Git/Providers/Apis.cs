using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace BoxCar.Core.Git.Providers;

/// <summary>
/// Shared plumbing for the hosts, which differ only in where their
/// endpoints live and how the key is presented.
/// </summary>
public abstract class ProviderApiBase(HttpClient http) : IGitProviderApi
{
    protected readonly HttpClient Http = http;

    public abstract GitProvider Provider { get; }

    public abstract Task<string> GetUsernameAsync(string host, ProviderKey key, CancellationToken ct);

    public abstract Task<IReadOnlyList<RemoteRepository>> ListRepositoriesAsync(
        string host, ProviderKey key, CancellationToken ct);

    /// <summary>
    /// Hosts are compared and built lower case with no trailing slash.
    /// </summary>
    protected static string Host(string host) => host.Trim().TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// Bearer by default; Bitbucket overrides this with Basic.
    /// </summary>
    protected virtual AuthenticationHeaderValue Authorize(ProviderKey key) =>
        new("Bearer", key.Token);

    protected static AuthenticationHeaderValue Basic(string user, string password) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));

    protected async Task<(JsonDocument Body, HttpResponseHeaders Headers)> GetJsonAsync(
        string url, ProviderKey key, CancellationToken ct, string accept = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = Authorize(key);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept ?? "application/json"));
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("BoxCar", "1.0"));

        using HttpResponseMessage response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so an unparseable reply can be quoted.
        string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // Only 401 marks the key as rejected; 403 points at missing scopes instead.
            ProviderAuthException error = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => new ProviderAuthException(
                    $"{Provider.Name} did not accept the {Provider.KeyName}. " +
                    "Check it was copied whole and has not expired or been revoked.", true),
                HttpStatusCode.Forbidden => new ProviderAuthException(
                    $"{Provider.Name} refused the {Provider.KeyName} for {url}. " +
                    $"It may be missing a permission: {string.Join(", ", Provider.ScopeLabels)}.", false),
                _ => new ProviderAuthException($"{Provider.Name} answered {(int)response.StatusCode} for {url}.", false),
            };
            throw error;
        }

        try
        {
            // An empty success body parses as an empty object rather than failing.
            return (JsonDocument.Parse(body.Length == 0 ? "{}" : body), response.Headers);
        }
        catch (JsonException)
        {
            // The quoted reply is capped at 160 characters.
            string why = body.Length > 160 ? body[..160] + "…" : body;
            throw new ProviderAuthException($"Unexpected reply from {url}: {why}", false);
        }
    }

    /// <summary>
    /// The next page's address from an RFC 5988 Link header, or null when
    /// this was the last page.
    /// </summary>
    protected static string NextLink(HttpResponseHeaders headers)
    {
        if (!headers.TryGetValues("Link", out var values))
            return null;

        foreach (string value in values)
        {
            // Splitting on commas assumes no URL in the header contains one.
            foreach (string part in value.Split(','))
            {
                string[] sections = part.Split(';');
                if (sections.Length < 2) continue;

                // The rel value must be exactly rel="next" after trimming, quotes included.
                bool isNext = sections.Skip(1).Any(s => s.Trim() == "rel=\"next\"");
                if (isNext)
                    return sections[0].Trim().TrimStart('<').TrimEnd('>');
            }
        }

        return null;
    }

    /// <summary>
    /// A missing property or a non string value both give null.
    /// </summary>
    protected static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    protected static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A timestamp with no offset is read as UTC.
    /// </summary>
    protected static DateTimeOffset? When(JsonElement e, string name) =>
        Str(e, name) is { } raw &&
        DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d : null;

    protected static string Encode(string s) => HttpUtility.UrlEncode(s);

    /// <summary>
    /// A clone URL with any username baked into it removed, so the
    /// Authorization header carries the credentials rather than a copy of
    /// them in the address and in every error message.
    /// </summary>
    protected static string StripUser(string url)
    {
        // A relative or unparseable URL is returned as it is.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.UserInfo.Length > 0)
            return new UriBuilder(uri) { UserName = "", Password = "" }.Uri.ToString();

        return url;
    }
}

/// <summary>
/// GitHub.com and GitHub Enterprise. Enterprise serves its API from a /api/v3
/// prefix of the host itself, where github.com has it on its own host.
/// </summary>
public sealed class GitHubApi(HttpClient http) : ProviderApiBase(http)
{
    public override GitProvider Provider => GitProviderCatalog.GitHub;

    /// <summary>
    /// Any other host is taken as Enterprise, serving the API from /api/v3.
    /// </summary>
    private static string ApiBase(string host) =>
        GitProvider.HostMatches(host, "github.com")
            ? "https://api.github.com"
            : $"https://{Host(host)}/api/v3";

    public override async Task<string> GetUsernameAsync(string host, ProviderKey key, CancellationToken ct)
    {
        using JsonDocument doc = (await GetJsonAsync(ApiBase(host) + "/user", key, ct,
            "application/vnd.github+json").ConfigureAwait(false)).Body;
        return Str(doc.RootElement, "login") ?? "";
    }

    public override async Task<IReadOnlyList<RemoteRepository>> ListRepositoriesAsync(
        string host, ProviderKey key, CancellationToken ct)
    {
        var repos = new List<RemoteRepository>();
        // 100 is the largest page; later pages come from the Link header.
        string url = ApiBase(host) + "/user/repos?per_page=100&sort=updated&affiliation=owner,collaborator,organization_member";

        while (url != null)
        {
            (JsonDocument doc, HttpResponseHeaders headers) =
                await GetJsonAsync(url, key, ct, "application/vnd.github+json").ConfigureAwait(false);

            // Each page's document is disposed before the next is fetched.
            using (doc)
            {
                foreach (JsonElement r in doc.RootElement.EnumerateArray())
                {
                    // Owner is the owner login alone; FullName joins it with the name.
                    string owner = r.TryGetProperty("owner", out JsonElement o) ? Str(o, "login") ?? "" : "";
                    repos.Add(new RemoteRepository(
                        Owner: owner,
                        Name: Str(r, "name") ?? "",
                        Description: Str(r, "description"),
                        IsPrivate: Bool(r, "private"),
                        DefaultBranch: Str(r, "default_branch"),
                        UpdatedAt: When(r, "pushed_at") ?? When(r, "updated_at"),
                        // HTTPS clone URL, .git required.
                        CloneUrl: Str(r, "clone_url") ?? $"https://{Host(host)}/{owner}/{Str(r, "name")}.git"));
                }
            }

            url = NextLink(headers);
        }

        return repos;
    }
}

/// <summary>
/// GitLab.com and self managed instances, which all serve the same API under
/// their own host.
/// </summary>
public sealed class GitLabApi(HttpClient http) : ProviderApiBase(http)
{
    public override GitProvider Provider => GitProviderCatalog.GitLab;

    private static string ApiBase(string host) => $"https://{Host(host)}/api/v4";

    public override async Task<string> GetUsernameAsync(string host, ProviderKey key, CancellationToken ct)
    {
        using JsonDocument doc = (await GetJsonAsync(ApiBase(host) + "/user", key, ct).ConfigureAwait(false)).Body;
        // A reply with no username gives an empty string, which is still saved.
        return Str(doc.RootElement, "username") ?? "";
    }

    public override async Task<IReadOnlyList<RemoteRepository>> ListRepositoriesAsync(
        string host, ProviderKey key, CancellationToken ct)
    {
        var repos = new List<RemoteRepository>();
        // membership=true: every project the account is a member of,
        // including through groups.
        string url = ApiBase(host) +
            "/projects?membership=true&simple=true&order_by=last_activity_at&sort=desc&per_page=100";

        while (url != null)
        {
            (JsonDocument doc, HttpResponseHeaders headers) = await GetJsonAsync(url, key, ct).ConfigureAwait(false);

            using (doc)
            {
                foreach (JsonElement r in doc.RootElement.EnumerateArray())
                {
                    string group = r.TryGetProperty("namespace", out JsonElement ns)
                        ? Str(ns, "full_path") ?? ""
                        : "";
                    repos.Add(new RemoteRepository(
                        Owner: group,
                        Name: Str(r, "path") ?? Str(r, "name") ?? "",
                        Description: Str(r, "description"),
                        IsPrivate: Str(r, "visibility") != "public",
                        DefaultBranch: Str(r, "default_branch"),
                        UpdatedAt: When(r, "last_activity_at"),
                        // HTTPS clone URL, .git required.
                        CloneUrl: Str(r, "http_url_to_repo") ??
                            $"https://{Host(host)}/{Str(r, "path_with_namespace")}.git"));
                }
            }

            url = NextLink(headers);
        }

        return repos;
    }
}

/// <summary>
/// Bitbucket Cloud, served only from api.bitbucket.org for every repository.
/// Cloud has no self managed host, so the host passed in is not used.
///
/// The key an account now holds is a user API token, which Bitbucket's docs
/// say is sent as the account's own email with the token as its password.
/// That same pairing is what an app password was, so the request below is
/// unchanged.
/// </summary>
public sealed class BitbucketApi(HttpClient http) : ProviderApiBase(http)
{
    public override GitProvider Provider => GitProviderCatalog.Bitbucket;

    private const string ApiBase = "https://api.bitbucket.org/2.0";

    protected override AuthenticationHeaderValue Authorize(ProviderKey key) =>
        Basic(key.Account.Trim(), key.Token);

    public override async Task<string> GetUsernameAsync(string host, ProviderKey key, CancellationToken ct)
    {
        using JsonDocument doc = (await GetJsonAsync(ApiBase + "/user", key, ct).ConfigureAwait(false)).Body;

        // The account's username, or its nickname where it has none.
        return Str(doc.RootElement, "username") ?? Str(doc.RootElement, "nickname") ?? "";
    }

    /// <summary>
    /// Every repository the account is a member of, across its workspaces.
    /// </summary>
    public override async Task<IReadOnlyList<RemoteRepository>> ListRepositoriesAsync(
        string host, ProviderKey key, CancellationToken ct)
    {
        var repos = new List<RemoteRepository>();
        // Per page, not per request: Bitbucket caps one page at 100.
        string url = ApiBase + "/repositories?role=member&pagelen=100&sort=-updated_on";

        while (url != null)
        {
            (JsonDocument doc, _) = await GetJsonAsync(url, key, ct).ConfigureAwait(false);

            using (doc)
            {
                // GetProperty throws if a page has no values array.
                foreach (JsonElement r in doc.RootElement.GetProperty("values").EnumerateArray())
                {
                    string workspace = r.TryGetProperty("workspace", out JsonElement w)
                        ? Str(w, "slug") ?? "" : "";
                    string slug = Str(r, "slug") ?? Str(r, "name") ?? "";

                    // Cloud carries every transport in links.clone, and the
                    // entry names its protocol.
                    string cloneUrl = null;
                    if (r.TryGetProperty("links", out JsonElement links) &&
                        links.TryGetProperty("clone", out JsonElement clone))
                    {
                        foreach (JsonElement link in clone.EnumerateArray())
                        {
                            // If several entries are named https, the last one wins.
                            if (Str(link, "name") == "https")
                                cloneUrl = Str(link, "href");
                        }
                    }

                    if (cloneUrl != null)
                        cloneUrl = StripUser(cloneUrl);

                    // mainbranch can be null for an empty repository, hence the object check.
                    string defaultBranch = r.TryGetProperty("mainbranch", out JsonElement mb) &&
                        mb.ValueKind == JsonValueKind.Object ? Str(mb, "name") : null;

                    repos.Add(new RemoteRepository(
                        Owner: workspace,
                        Name: slug,
                        Description: Str(r, "description"),
                        IsPrivate: Bool(r, "is_private"),
                        DefaultBranch: defaultBranch,
                        UpdatedAt: When(r, "updated_on"),
                        // HTTPS clone URL.
                        CloneUrl: cloneUrl ?? $"https://bitbucket.org/{workspace}/{slug}.git"));
                }

                // The API hands over a full URL for the next page, which
                // already carries the request's parameters.
                url = Str(doc.RootElement, "next");
            }
        }

        return repos;
    }
}
