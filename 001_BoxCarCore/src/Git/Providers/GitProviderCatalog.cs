using System;
using System.Collections.Generic;
using System.Linq;

namespace BoxCar.Core.Git.Providers;

public static class GitProviderCatalog
{
    /// <summary>
    /// Each entry pairs a key page with a git username; keyPageUrl carries a {host} placeholder for
    /// the connection's host.
    /// </summary>
    public static readonly GitProvider GitHub = new(
        id: "github",
        name: "GitHub",
        shortName: "GH",
        defaultHost: "github.com",
        needsAccount: true,
        keyName: "personal access token",
        scopes: [ "repo", "read:org" ],
        gitUsername: "x-access-token",
        keyPageUrl: "https://{host}/settings/tokens");

    /// <summary>
    /// GitLab takes "oauth2" as the git username for a personal access token sent over HTTPS.
    /// </summary>
    public static readonly GitProvider GitLab = new(
        id: "gitlab",
        name: "GitLab",
        shortName: "GL",
        defaultHost: "gitlab.com",
        needsAccount: true,
        keyName: "personal access token",
        scopes: [ "read_api", "read_repository" ],
        gitUsername: "oauth2",
        keyPageUrl: "https://{host}/-/user_settings/personal_access_tokens");

    /// <summary>
    /// The API key with a username is its Atlassian account's API token,
    /// which is what the app password Bitbucket once used has become.
    /// </summary>
    public static readonly GitProvider Bitbucket = new(
        id: "bitbucket",
        name: "Bitbucket",
        shortName: "BB",
        defaultHost: "bitbucket.org",
        needsAccount: false,
        keyName: "API token",
        scopes: [ "read:user:bitbucket", "read:workspace:bitbucket", "read:repository:bitbucket" ],
        gitUsername: "x-bitbucket-api-token-auth",
        keyPageUrl: "https://id.atlassian.com/manage-profile/security/api-tokens",
        accountLabel: "Atlassian account email");

    /// <summary>
    /// Its git username is empty, so the clone header is Basic over ":" followed by the token.
    /// </summary>
    public static readonly GitProvider AzureDevOps = new(
        id: "azure",
        name: "Azure DevOps",
        shortName: "AZ",
        defaultHost: "dev.azure.com",
        needsAccount: false,
        keyName: "personal access token",
        scopes: [ "Code: Read", "Project and Team: Read", "All accessible organizations" ],
        gitUsername: "",
        keyPageUrl: "https://{host}");

    public static readonly GitProvider Gitea = new(
        id: "gitea",
        name: "Gitea",
        shortName: "GT",
        defaultHost: "gitea.com",
        needsAccount: true,
        keyName: "access token",
        scopes: [ "read:repository", "read:user", "read:organization" ],
        gitUsername: "oauth2",
        keyPageUrl: "https://{host}/user/settings/applications");

    /// <summary>
    /// Find and ForDefaultHost search this list in order, so the first match wins.
    /// </summary>
    public static readonly IReadOnlyList<GitProvider> All =
    [
        GitHub, GitLab, Bitbucket, AzureDevOps, Gitea
    ];

    /// <summary>
    /// Matching ignores case; an unknown id gives null, which callers must handle.
    /// </summary>
    public static GitProvider Find(string id)
    {
        return All
            .FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The provider a host is known by on its own, for turning the host of a
    /// repository's remote back into the name its tab has.
    /// </summary>
    public static GitProvider ForDefaultHost(string host)
    {
        // Returns null for a host that is no provider's default, such as a self managed instance.
        return All.FirstOrDefault(p => p.IsDefaultHost(host));
    }
}
