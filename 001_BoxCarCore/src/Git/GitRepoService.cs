/*
 * Builds the list of git checkouts to show by combining repos found from Compose containers'
 * working directories with paths the user added, then filling in details for each one by running
 * git commands. RefreshAsync works in four passes. First it takes one directory per Compose
 * project, then resolves each directory to its top-level root with a per-call cache, then merges
 * those roots with the manual ones, and finally reads status, last commit and origin URL for every
 * root. Cancellation is checked before each repo and passed to every git call.
 */
using BoxCar.Core.Models;

namespace BoxCar.Core.Git;

public sealed class GitRepoService
{
    public async Task<IReadOnlyList<RepoInfo>> RefreshAsync(
        IReadOnlyList<ContainerInfo> containers,
        IReadOnlyList<string> manualPaths,
        CancellationToken ct = default)
    {
        // 1. Collect the working directory each Compose project was started from.
        var projectDirs = new Dictionary<string, string>();
        foreach (var c in containers)
        {
            var project = c.ComposeProject;
            // The key is only added once a usable directory is found, so a later container of the
            // same project can still supply it when an earlier one had none or a missing one.
            if (project is null || projectDirs.ContainsKey(project)) continue;
            var dir = c.ComposeWorkingDir;
            if (dir is not null && Directory.Exists(dir))
                projectDirs[project] = dir;
        }

        // 2. Resolve each project directory to its repo root.
        var rootCache = new Dictionary<string, string?>();
        var projectRoots = new Dictionary<string, string>();
        foreach (var (project, dir) in projectDirs)
        {
            var root = await ResolveRootAsync(dir).ConfigureAwait(false);
            // Projects whose directory is not inside a git repo drop out here and are never
            // listed.
            if (root is not null)
                projectRoots[project] = root;
        }

        // 3. Distinct repo roots + manual roots.
        var entries = new Dictionary<string, bool>(); // root -> isManual
        foreach (var root in projectRoots.Values)
            entries.TryAdd(root, false);
        foreach (var path in manualPaths)
        {
            if (!Directory.Exists(path)) continue;
            // A manual path outside any repo still appears under its full path, and reading it
            // later records an Error. Assigning true also marks a discovered root as manual when
            // the user added it too.
            var root = await ResolveRootAsync(path).ConfigureAwait(false) ?? NormalizePath(path);
            entries[root] = true;
        }

        // 4. Read each repo.
        var repos = new List<RepoInfo>();
        foreach (var (root, isManual) in entries)
        {
            ct.ThrowIfCancellationRequested();

            // A project belongs to this root when it resolved to it exactly, or its directory lies
            // inside the root, or the root lies inside its directory. The lookup into projectDirs
            // cannot miss, because every key in projectRoots came from projectDirs.
            var projects = projectRoots
                .Where(kv => kv.Value == root
                    || GitParsing.PathIsWithin(root, projectDirs[kv.Key])
                    || GitParsing.PathIsWithin(projectDirs[kv.Key], root))
                .Select(kv => kv.Key)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();

            repos.Add(await ReadRepoAsync(root, isManual, projects, ct).ConfigureAwait(false));
        }

        // Sorting by name and then by path keeps two checkouts that share a folder name in a
        // stable order.
        return repos
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        async Task<string?> ResolveRootAsync(string dir)
        {
            // Null results are cached as well, so a directory that failed rev-parse is not run
            // again during the same refresh.
            if (rootCache.TryGetValue(dir, out var cached)) return cached;
            var r = await GitCli.RunAsync(dir, "rev-parse --show-toplevel", ct).ConfigureAwait(false);
            var root = r.Success ? NormalizePath(r.StdOut.Trim()) : null;
            rootCache[dir] = root;
            return root;
        }
    }

    private static async Task<RepoInfo> ReadRepoAsync(
        string root, bool isManual, IReadOnlyList<string> projects, CancellationToken ct)
    {
        var repo = new RepoInfo
        {
            Path = root,
            Name = Path.GetFileName(root),
            IsManual = isManual,
            ComposeProjects = projects,
        };

        var status = await GitCli.RunAsync(root, "status --porcelain=v2 --branch", ct).ConfigureAwait(false);
        // On failure only path, name, manual flag and projects are filled in, plus the first
        // non-blank stderr line as the error.
        if (!status.Success)
            return repo with { Error = FirstLine(status.StdErr) ?? "not a git repository" };

        var st = GitParsing.ParseStatus(status.StdOut);
        repo = repo with
        {
            Branch = st.Branch,
            DirtyCount = st.DirtyCount,
            Ahead = st.Ahead,
            Behind = st.Behind,
        };

        // The output is short hash, committer Unix time and subject, separated by the 0x1f unit
        // separator so that a subject's own text cannot split the fields.
        var log = await GitCli.RunAsync(root,
            "log -1 --format=%h%x1f%ct%x1f%s", ct).ConfigureAwait(false);
        if (log.Success && GitParsing.ParseLastCommit(log.StdOut) is { } commit)
            repo = repo with
            {
                LastCommitSha = commit.ShortSha,
                LastCommitTime = commit.Time,
                LastCommitSubject = commit.Subject,
            };

        var remote = await GitCli.RunAsync(root, "config --get remote.origin.url", ct).ConfigureAwait(false);
        // With no origin configured the git command fails and RemoteUrl stays null.
        if (remote.Success)
            repo = repo with { RemoteUrl = GitParsing.NormalizeRemoteUrl(remote.StdOut) };

        return repo;
    }

    /// <summary>
    /// For example, "work/app/" becomes an absolute path with no trailing separator, so
    /// trailing-separator variants of the same directory land on one dictionary key.
    /// </summary>
    private static string NormalizePath(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Returns null when every line is blank, which lets the caller fall back to its default
    /// message.
    /// </summary>
    private static string? FirstLine(string s)
        => s.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() is { Length: > 0 } l ? l : null;
}

/// <summary>A git checkout that the app knows about.</summary>
public sealed record RepoInfo
{
    public required string Path { get; init; }
    public required string Name { get; init; }

    /// <summary>Registered by the user rather than discovered from a Compose project.</summary>
    public bool IsManual { get; init; }

    public string? Branch { get; init; }
    public int DirtyCount { get; init; }
    public int? Ahead { get; init; }
    public int? Behind { get; init; }

    public string? LastCommitSha { get; init; }
    public string? LastCommitSubject { get; init; }
    public DateTimeOffset? LastCommitTime { get; init; }

    /// <summary>Normalized URL of the <c>origin</c> remote.</summary>
    public string? RemoteUrl { get; init; }

    /// <summary>Compose project names whose working directory lives in this repo.</summary>
    public IReadOnlyList<string> ComposeProjects { get; init; } = Array.Empty<string>();

    /// <summary>Set when <c>git</c> could not read the directory (not a repo, …).</summary>
    public string? Error { get; init; }
}
