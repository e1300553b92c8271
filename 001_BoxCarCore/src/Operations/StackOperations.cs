using System.IO;
using BoxCar.Core.Compose;
using BoxCar.Core.Git;
using BoxCar.Core.Models;
namespace BoxCar.Core.Operations;

/// Container exec and compose operations, shared by the agent surfaces and
/// the UI.
public sealed class StackOperations(IDockerBackend backend, SettingsStore settings, GitRepoService git)
{
    private readonly EngineOperations _engine = new(backend);

    public const int MaxOutputChars = 40_000;
    public const int MaxExecSeconds = 120;
    public const int MaxComposeSeconds = 900; // image pull + build can take a while

    /// Runs an argv in a running container (never a shell string).
    public async Task<ExecOutcome> ExecAsync(
        string reference,
        IReadOnlyList<string> command,
        string? workdir,
        int timeoutSeconds,
        CancellationToken ct = default)
    {
        // An empty argv is refused here, before the container lookup.
        if (command.Count == 0)
            throw new OperationException("Provide a command as an argv array.");
        var target = await _engine.FindAsync(reference, ct).ConfigureAwait(false);
        // Any state other than Running, paused included, is refused before exec is attempted.
        if (target.State != ContainerState.Running)
            throw new OperationException($"Container '{target.Name}' is {target.State} — start it before running commands in it.");
        // Clamped to 1..120 seconds, e.g. 0 becomes 1 and 600 becomes 120.
        var seconds = Math.Clamp(timeoutSeconds, 1, MaxExecSeconds);
        var result = await backend.ExecAsync(
            target.Id, command, workdir, TimeSpan.FromSeconds(seconds), MaxOutputChars, ct).ConfigureAwait(false);
        return new ExecOutcome(
            target.Name, command,
            result.ExitCode, result.TimedOut, result.Truncated,
            result.Output);
    }

    /// Resolves a compose project to its repo + invocation using the same git
    /// snapshot the Repos page shows, so stack ops work for repos the engine
    /// has forgotten about and honour manually-added paths.
    public async Task<ComposeTarget> ResolveProjectAsync(string project, CancellationToken ct = default)
    {
        // This repeats the same snapshot SnapshotAsync takes, so the stack operations see the same
        // repos as the Repos page, including manual paths.
        var containers = await backend.ListContainersAsync(ct).ConfigureAwait(false);
        var manual = settings.Reload().ManualRepoPaths;
        var repos = await git.RefreshAsync(containers, manual, ct).ConfigureAwait(false);
        // A null target means the project cannot be acted on; the resolver's message is used when
        // it gives one.
        if (ComposeScope.Resolve(project, containers, repos, out var message) is not { } target)
            throw new OperationException(message ?? $"Cannot act on compose project '{project}'.");
        return target;
    }

    /// Runs `docker compose up -d` directly from a compose file — for repos
    /// whose containers have been removed (e.g. the user deleted every
    /// container), where per-project orchestration has nothing to refer to.
    public async Task<ComposeOutcome> UpFileAsync(
        string repoPath,
        string relativePath,
        bool build,
        int timeoutSeconds,
        Uri? endpoint = null,
        CancellationToken ct = default)
    {
        var file = await ResolveFileAsync(repoPath, relativePath, ct).ConfigureAwait(false);
        // Relative paths in the compose file resolve against its own folder, not the repo root.
        var workingDir = Path.GetDirectoryName(file)!; // compose resolves relative paths from its working directory
        var argv = ComposeArgs.BuildUpFile(workingDir, file, build);
        var compose = new ComposeCli(DockerCliLocator.DockerBinary, endpoint ?? backend.Endpoint);
        // Clamped to 10..900 seconds, e.g. 5 becomes 10.
        var seconds = Math.Clamp(timeoutSeconds, 10, MaxComposeSeconds);
        var result = await compose.RunAsync(workingDir, argv, TimeSpan.FromSeconds(seconds), MaxOutputChars, ct).ConfigureAwait(false);
        return new ComposeOutcome(
            "", ComposeAction.Up.ToString(), workingDir, [], result.Argv, result.ExitCode, result.TimedOut, result.Truncated,
            result.TimedOut ? "Timed out waiting; the stack may still be coming up." : null,
            result.Output);
    }

    /// Resolves a compose file path inside a connected repo to its absolute
    /// path, refusing anything that's gone from disk.
    public async Task<string> ResolveFileAsync(string repoPath, string relativePath, CancellationToken ct = default)
    {
        var containers = await backend.ListContainersAsync(ct).ConfigureAwait(false);
        var manual = settings.Reload().ManualRepoPaths;
        var repos = await git.RefreshAsync(containers, manual, ct).ConfigureAwait(false);
        // Ordinal comparison after trimming trailing separators, so the caller must pass the path
        // in the exact casing and form the snapshot reports.
        var repo = repos.FirstOrDefault(r => string.Equals(
            Path.TrimEndingDirectorySeparator(r.Path), Path.TrimEndingDirectorySeparator(repoPath), StringComparison.Ordinal))
            ?? throw new OperationException($"{repoPath} is not a repo connected to BoxCar. Add it on the Repos page first.");
        // GetFullPath collapses ".." segments before the containment check, so "../x/compose.yaml"
        // is measured by where it really points.
        var file = Path.GetFullPath(Path.Combine(repo.Path, relativePath));
        // Refuses relative paths, including absolute ones that Path.Combine takes over, that land
        // outside the repo root.
        if (!GitParsing.PathIsWithin(repo.Path, file))
            throw new OperationException($"{relativePath} is outside {repo.Name}.");
        if (!File.Exists(file))
            throw new OperationException($"{relativePath} is no longer in {repo.Name}. Refresh the Repos page.");
        return file;
    }

    /// `docker compose up/down/start/stop/restart/rm`, optionally scoped to a
    /// service and with a fresh image pull.
    public async Task<ComposeOutcome> ComposeAsync(
        string project,
        IReadOnlyList<string> services,
        ComposeAction action,
        bool build,
        int timeoutSeconds,
        int defaultTimeoutSeconds,
        CancellationToken ct = default)
    {
        var target = await ResolveProjectAsync(project, ct).ConfigureAwait(false);
        // An unknown service name comes back as a message and stops the run before any compose
        // command.
        var chosen = ComposeScope.ValidateServices(target, services, out var message);
        if (message is not null)
            throw new OperationException(message);

        var argv = ComposeArgs.Build(target, action, chosen, build);
        var compose = new ComposeCli(DockerCliLocator.DockerBinary, backend.Endpoint);
        // Zero or a negative value selects the caller's default, which is then clamped to 10..900
        // like an explicit value, e.g. -1 with default 60 gives 60.
        var seconds = Math.Clamp(timeoutSeconds <= 0 ? defaultTimeoutSeconds : timeoutSeconds, 10, MaxComposeSeconds);
        var result = await compose.RunAsync(
            target.WorkingDir, argv, TimeSpan.FromSeconds(seconds), MaxOutputChars, ct).ConfigureAwait(false);
        return new ComposeOutcome(
            target.Project, action.ToString(), target.WorkingDir,
            chosen.Count > 0 ? chosen : target.Services, result.Argv,
            result.ExitCode, result.TimedOut, result.Truncated,
            result.TimedOut ? "Timed out waiting; the operation may still be completing engine-side. Check list_containers." : null,
            result.Output);
    }
}
