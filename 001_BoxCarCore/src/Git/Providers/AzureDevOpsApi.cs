/*
 * Identifies an Azure DevOps account and lists its repositories by calling the profile service,
 * then the accounts service, then each organisation's git endpoint. Listing runs in that fixed
 * order: the profile supplies the member id, the accounts call turns that id into collection
 * names, and each collection is queried for repositories mapped into RemoteRepository. Each JSON
 * document is disposed as soon as its values are copied out. Calls carry the key's token as Basic
 * auth with an empty user name.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace BoxCar.Core.Git.Providers;

/// <summary>
/// Azure DevOps (Services / Server). The token is a Personal Access Token, which
/// travels as Basic auth with an empty username (the documented PAT convention).
/// Repositories are organised into collections, so the account listing walks them.
/// </summary>
public sealed class AzureDevOpsApi(HttpClient http) : ProviderApiBase(http)
{
    private const string Vssps = "https://app.vssps.visualstudio.com";

    public override GitProvider Provider => GitProviderCatalog.AzureDevOps;

    protected override AuthenticationHeaderValue Authorize(ProviderKey key) => Basic("", key.Token);

    /// <summary>
    /// The host argument is unused here, because the profile always comes from the fixed profile
    /// service; the email address wins, then the display name, then an empty string.
    /// </summary>
    public override async Task<string> GetUsernameAsync(string host, ProviderKey key, CancellationToken ct)
    {
        var (doc, _) = await GetJsonAsync(
            Vssps + "/_apis/profile/profiles/me?api-version=7.1", key, ct).ConfigureAwait(false);
        using (doc)
            return Str(doc.RootElement, "emailAddress") ?? Str(doc.RootElement, "displayName") ?? "";
    }

    public override async Task<IReadOnlyList<RemoteRepository>> ListRepositoriesAsync(
        string host, ProviderKey key, CancellationToken ct)
    {
        // First, who am I — the Accounts API is keyed on member id, and a PAT
        // sees only the collections it has access to.
        var (profile, _) = await GetJsonAsync(
            Vssps + "/_apis/profile/profiles/me?api-version=7.1", key, ct).ConfigureAwait(false);
        // Stays empty when the profile has no id, and the accounts query is then sent with an
        // empty memberId.
        string memberId;
        using (profile)
            memberId = Str(profile.RootElement, "id") ?? "";

        var (accounts, _) = await GetJsonAsync(
            $"{Vssps}/_apis/accounts?memberId={Encode(memberId)}&api-version=7.1", key, ct).ConfigureAwait(false);
        var collections = new List<string>();
        using (accounts)
        {
            // A reply without a "value" array leaves no collections, so the method returns an
            // empty list.
            if (accounts.RootElement.TryGetProperty("value", out var value))
                foreach (var a in value.EnumerateArray())
                {
                    var name = Str(a, "accountName");
                    // Accounts without a name are skipped, since the name becomes part of every
                    // later URL.
                    if (!string.IsNullOrEmpty(name)) collections.Add(name);
                }
        }

        var repos = new List<RemoteRepository>();
        // Collections are queried one after another, and repositories are appended in the order
        // received, with no sorting.
        foreach (var collection in collections)
        {
            var (doc, _) = await GetJsonAsync(
                $"https://dev.azure.com/{Encode(collection)}/_apis/git/repositories?api-version=7.1",
                key, ct).ConfigureAwait(false);
            using (doc)
            {
                // A collection whose reply lacks "value" contributes nothing, and the loop moves
                // on.
                if (!doc.RootElement.TryGetProperty("value", out var value)) continue;
                foreach (var r in value.EnumerateArray())
                {
                    // Disabled repositories are left out of the result.
                    if (Bool(r, "isDisabled")) continue;
                    // The result is ignored on purpose: when "project" is missing, project is a
                    // default JsonElement of kind Undefined, so each Object check below guards the
                    // reads.
                    r.TryGetProperty("project", out var project);
                    var projectName = project.ValueKind == JsonValueKind.Object
                        ? Str(project, "name") ?? "" : "";
                    var branch = Str(r, "defaultBranch");
                    // "refs/heads/main" becomes "main"; 11 is the length of that prefix, and other
                    // refs or a null branch pass through unchanged.
                    if (branch?.StartsWith("refs/heads/", StringComparison.Ordinal) == true)
                        branch = branch[11..];
                    var name = Str(r, "name") ?? "";

                    // Owner joins collection and project, e.g. "org/Proj". A repository counts as
                    // private unless its project says exactly "public", so a missing project
                    // counts as private.
                    repos.Add(new RemoteRepository(
                        Owner: collection + "/" + projectName,
                        Name: name,
                        Description: project.ValueKind == JsonValueKind.Object
                            ? Str(project, "description") : null,
                        IsPrivate: project.ValueKind != JsonValueKind.Object
                            || Str(project, "visibility") != "public",
                        DefaultBranch: branch,
                        UpdatedAt: project.ValueKind == JsonValueKind.Object
                            ? When(project, "lastUpdateTime") : null,
                        CloneUrl: StripUser(Str(r, "remoteUrl")
                            ?? $"https://dev.azure.com/{collection}/{projectName}/_git/{name}")));
                }
            }
        }
        return repos;
    }
}
