/*
 * Links git repositories to the containers running from them and exposes those links as MCP tools.
 * Each call builds a RepoOperations from the injected backend, settings and git service, then
 * returns its result as JSON through the shared DockerTools.Json options. The two lookup tools are
 * wrapped in Adapt.Run. They return the operation's note as plain text when nothing matches.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BoxCar.Core;
using BoxCar.Core.Git;
using BoxCar.Core.Operations;
using ModelContextProtocol.Server;

namespace BoxCar.Mcp;

[McpServerToolType]
public static class RepoTools
{
    [McpServerTool(Name = "list_repos"), Description(
        "List git repositories connected to the local containers (discovered " +
        "from compose projects, plus manually added ones): branch, dirty file " +
        "count, ahead/behind, last commit, remote URL, and which compose " +
        "projects run from each repo.")]
    public static async Task<string> ListRepos(IDockerBackend backend, SettingsStore settings, GitRepoService git, CancellationToken ct)
    {
        // A new RepoOperations per call, so each snapshot reflects the repositories and containers
        // at the moment of the request.
        var ops = new RepoOperations(backend, settings, git);
        var repos = await ops.SnapshotAsync(ct);
        return JsonSerializer.Serialize(repos, DockerTools.Json);
    }

    [McpServerTool(Name = "repo_for_container"), Description(
        "Find the git repository a container was started from (via its compose " +
        "project's working directory). Use this to jump from a failing " +
        "container to the source code that builds it.")]
    public static Task<string> RepoForContainer(IDockerBackend backend, SettingsStore settings, GitRepoService git,
        [Description("Container id (short or full) or name")] string container,
        CancellationToken ct)
        => Adapt.Run(async () =>
        {
            var ops = new RepoOperations(backend, settings, git);
            var match = await ops.RepoForContainerAsync(container, ct);
            // When no repo matched, Note is returned as the answer; the null-forgiving operator
            // relies on Note being set whenever Repo is null.
            return match.Repo is null
                ? match.Note!
                : JsonSerializer.Serialize(match.Repo, DockerTools.Json);
        });

    [McpServerTool(Name = "containers_for_repo"), Description(
        "List the containers currently running from a given git repository path.")]
    public static Task<string> ContainersForRepo(IDockerBackend backend, SettingsStore settings, GitRepoService git,
        [Description("Repository root path (as returned by list_repos)")] string repoPath,
        CancellationToken ct)
        => Adapt.Run(async () =>
        {
            var ops = new RepoOperations(backend, settings, git);
            var snapshot = await ops.ContainersForRepoAsync(repoPath, ct);
            // As with repo_for_container, a null list means Note carries the explanation.
            return snapshot.Containers is null
                ? snapshot.Note!
                : JsonSerializer.Serialize(snapshot.Containers.Select(c => new { c.Id, c.Name, c.State, c.Status }), DockerTools.Json);
        });
}
