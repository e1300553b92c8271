using System.IO;
using BoxCar.Core.Git;
using BoxCar.Core.Models;
namespace BoxCar.Core.Operations;

/// The repo a container links to, or the reason there is none.
public sealed record RepoLookup(RepoInfo? Repo, string? Note);

/// Containers a repo's stack runs, or a note when no repo matched.
public sealed record RepoContainers(IReadOnlyList<ContainerSummary>? Containers, string? Note);

/// Repo, stack, and manual-path operations, shared by both agent surfaces and
/// the UI. Git always runs on the host.
public sealed class RepoOperations(IDockerBackend backend, SettingsStore settings, GitRepoService git)
{
    private readonly EngineOperations _engine = new(backend);
    /// A fresh scan: the engine's containers (for compose labels) plus the
    /// user's manual paths.
    public async Task<IReadOnlyList<RepoInfo>> SnapshotAsync(CancellationToken ct = default)
    {
        // Containers are listed on every call so the compose labels reflect current engine state.
        var containers = await backend.ListContainersAsync(ct).ConfigureAwait(false);
        var manual = settings.Reload().ManualRepoPaths;
        return await git.RefreshAsync(containers, manual, ct).ConfigureAwait(false);
    }

    /// The repo a container's compose project lives in, fresh off the host —
    /// the tool's main use: "this container is misbehaving, what did the
    /// compose file that made it look like?".
    public async Task<RepoLookup> RepoForContainerAsync(string reference, CancellationToken ct = default)
    {
        var container = await _engine.FindAsync(reference, ct).ConfigureAwait(false);
        if (container.ComposeProject is not { } project)
            return new RepoLookup(null, "Container is not part of a compose project — no repo link available.");
        // Takes the first repo claiming the project; when several repos list the same project
        // name, the order of the snapshot decides.
        var repo = (await SnapshotAsync(ct).ConfigureAwait(false)).FirstOrDefault(r => r.ComposeProjects.Contains(project));
        return repo is null
            ? new RepoLookup(null, $"No local git repository found for compose project '{project}'.")
            : new RepoLookup(repo, null);
    }

    /// Which of today's containers belong to the stack in a repo. Matches
    /// either direction, so the connected umbrella root covers a compose
    /// file that lives in a deeper subdirectory (blue-green root + pairs).
    public async Task<RepoContainers> ContainersForRepoAsync(string repoPath, CancellationToken ct = default)
    {
        var repos = await SnapshotAsync(ct).ConfigureAwait(false);
        // Either direction matches, so a path inside a connected repo or a connected repo inside
        // the path both count; the first hit wins.
        var repo = repos.FirstOrDefault(r => GitParsing.PathIsWithin(r.Path, repoPath) || GitParsing.PathIsWithin(repoPath, r.Path));
        if (repo is null)
            return new RepoContainers(null, $"No connected repository at '{repoPath}'. Use list_repos.");
        var containers = await backend.ListContainersAsync(ct).ConfigureAwait(false);
        List<ContainerSummary> items = [];
        items.AddRange(containers.Where(c => c.ComposeProject is { } p && repo.ComposeProjects.Contains(p))
            .Select(ContainerSummary.From));
        return new RepoContainers(items, null);
    }

    /// Users can connect repos the scan missed (empty clones with no remote,
    /// unusual folder sets). Returns the canonical repo root.
    public async Task<string> AddManualPathAsync(string path, CancellationToken ct = default)
    {
        // Path.GetFullPath resolves relative input against the process working directory, and
        // trimming the separator makes "repo/" and "repo" one entry.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!Directory.Exists(full))
            throw new OperationException($"'{full}' is not a directory.");
        // Normalise to the repo root so the same repo can't be added twice
        // under different paths within it.
        var toplevel = await GitCli.RunAsync(full, "rev-parse --show-toplevel", ct).ConfigureAwait(false);
        // Any git failure, whether the folder is outside a repo or git is unavailable, is reported
        // as not inside a repository.
        if (!toplevel.Success)
            throw new OperationException($"'{full}' is not inside a git repository.");
        // git prints the root with a trailing newline and forward slashes; GetFullPath plus
        // trimming puts it in the same form as the other stored paths.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(toplevel.StdOut.Trim()));
        settings.Update(s =>
        {
            // The list is checked before adding, so connecting a repo a second time, or from a
            // subfolder of one already connected, leaves the settings unchanged.
            if (!s.ManualRepoPaths.Contains(root))
                s.ManualRepoPaths.Add(root);
        });
        return root;
    }

    public bool RemoveManualPath(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var removed = false;
        // Non-short-circuit | runs both removals, so an entry stored in its normalised form or
        // exactly as typed is removed, and the result is true if either one existed.
        settings.Update(s => removed = s.ManualRepoPaths.Remove(full) | s.ManualRepoPaths.Remove(path));
        return removed;
    }
}
