using System;
using System.Collections.Generic;
using System.Linq;

namespace BoxCar.Core.Git.Providers;

public static class GitProviderCatalog
{
    /// <summary>
    /// Each entry pairs a key page with a git username; KeyPage carries a {host} placeholder for
    /// the connection's host.
    /// </summary>
    public static readonly GitProvider GitHub = new(
        Id: "github",
        Name: "GitHub",
        Glyph: "GH",
        DefaultHost: "github.com",
        SupportsCustomHost: true,
        KeyName: "personal access token",
        ScopeLabels: [ "repo", "read:org" ],
        GitUsername: "x-access-token",
        KeyPage: "https://{host}/settings/tokens");

    /// <summary>
    /// GitLab takes "oauth2" as the git username for a personal access token sent over HTTPS.
    /// </summary>
    public static readonly GitProvider GitLab = new(
        Id: "gitlab",
        Name: "GitLab",
        Glyph: "GL",
        DefaultHost: "gitlab.com",
        SupportsCustomHost: true,
        KeyName: "personal access token",
        ScopeLabels: [ "read_api", "read_repository" ],
        GitUsername: "oauth2",
        KeyPage: "https://{host}/-/user_settings/personal_access_tokens");

    /// <summary>
    /// The API key with a username is its Atlassian account's API token,
    /// which is what the app password Bitbucket once used has become.
    /// </summary>
    public static readonly GitProvider Bitbucket = new(
        Id: "bitbucket",
        Name: "Bitbucket",
        Glyph: "BB",
        DefaultHost: "bitbucket.org",
        SupportsCustomHost: false,
        KeyName: "API token",
        ScopeLabels: [ "read:user:bitbucket", "read:workspace:bitbucket", "read:repository:bitbucket" ],
        GitUsername: "x-bitbucket-api-token-auth",
        KeyPage: "https://id.atlassian.com/manage-profile/security/api-tokens",
        AccountLabel: "Atlassian account email");

    /// <summary>
    /// Its git username is empty, so the clone header is Basic over ":" followed by the token.
    /// </summary>
    public static readonly GitProvider AzureDevOps = new(
        Id: "azure",
        Name: "Azure DevOps",
        Glyph: "AZ",
        DefaultHost: "dev.azure.com",
        SupportsCustomHost: false,
        KeyName: "personal access token",
        ScopeLabels: [ "Code: Read", "Project and Team: Read", "All accessible organizations" ],
        GitUsername: "",
        KeyPage: "https://{host}");

    public static readonly GitProvider Gitea = new(
        Id: "gitea",
        Name: "Gitea",
        Glyph: "GT",
        DefaultHost: "gitea.com",
        SupportsCustomHost: true,
        KeyName: "access token",
        ScopeLabels: [ "read:repository", "read:user", "read:organization" ],
        GitUsername: "oauth2",
        KeyPage: "https://{host}/user/settings/applications");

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
