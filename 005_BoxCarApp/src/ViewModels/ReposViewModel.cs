/*
 * Builds the Repos tab: it gathers git repos from the container cache and the manually added
 * paths, scans each new repo's compose files on a background task, and rebuilds one row per repo
 * with the containers whose compose project belongs to it. Refreshes come from activation, the
 * manual refresh command, adding or removing a repo, and container-cache changes after a
 * one-second quiet period. TriggerRefresh merges overlapping requests into one loop. Compose
 * scans, folder expand states and compose run commands are kept in dictionaries keyed by repo
 * path, so they outlive each rebuild. Each row turns a RepoInfo into display strings and commands,
 * and each linked container maps its health tone to status-dot flags.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using BoxCar.Core;
using BoxCar.Core.Compose;
using BoxCar.Core.Git;
using BoxCar.Core.Models;
using BoxCar.Core.Operations;
using DynamicData;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

public sealed class ReposViewModel : ViewModelBase
{
    private readonly AppServices _services;
    /// <summary>
    /// Runs a compose file for (repoPath, relativePath) and yields failure text, or null on
    /// success; it can be injected, and otherwise defaults to StartComposeAsync.
    /// </summary>
    private readonly Func<string, string, Task<string>> _startCompose;

    /// <summary>The UpFileAsync timeout the Repos tab's Compose run uses.</summary>
    private const int ComposeStartTimeoutSeconds = 600;
    private readonly Action<string, string> _openTerminalAt;
    private readonly Action<string, string> _openAgentAt;
    private readonly Action<RepoInfo, IReadOnlyList<ContainerInfo>> _debugWithAi;
    /// <summary>
    /// True while a TriggerRefresh loop is active; it keeps a second call from starting a parallel
    /// scan.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set by a TriggerRefresh call that arrives while a scan is running, so the active loop makes
    /// one more pass instead of dropping the request.
    /// </summary>
    private bool _again;
    private bool _isRefreshing;
    private bool _isEmpty;

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

    private string _addStatus = "";

    public RebuildGate MenuGate { get; } = new();
    public ObservableCollection<RepoRowViewModel> Rows { get; } = new();

    /// <summary>Compose file paths per repo, discovered on a background task; a manual refresh clears them.</summary>
    private readonly Dictionary<string, RepoBuildFiles> _buildFiles = new(StringComparer.Ordinal);

    /// <summary>Folder expand states, keyed "repoPath|dir" ("" = the repo root node), so the tree survives rebuilds.</summary>
    private readonly HashSet<string> _expandedNodes = new(StringComparer.Ordinal);

    /// <summary>Per-compose command state surviving row rebuilds, keyed "repoPath|relativePath".</summary>
    private readonly Dictionary<string, ComposeRunViewModel> _composeRuns = new(StringComparer.Ordinal);

    public bool IsRefreshing { get => _isRefreshing; private set => this.RaiseAndSetIfChanged(ref _isRefreshing, value); }
    public bool IsEmpty { get => _isEmpty; private set => this.RaiseAndSetIfChanged(ref _isEmpty, value); }
    public string AddStatus { get => _addStatus; private set => this.RaiseAndSetIfChanged(ref _addStatus, value); }

    public ReposViewModel(AppServices services, Action<string, string> openTerminalAt,
        Action<string, string> openAgentAt, Action<RepoInfo, IReadOnlyList<ContainerInfo>> debugWithAi,
        Func<string, string, Task<string>>? startCompose = null)
    {
        _services = services;
        _startCompose = startCompose ?? StartComposeAsync;
        _openTerminalAt = openTerminalAt;
        _openAgentAt = openAgentAt;
        _debugWithAi = debugWithAi;

        // Manual refresh re-reads compose files too.
        RefreshCommand = ReactiveCommand.Create(() => { _buildFiles.Clear(); TriggerRefresh(); });

        // Re-match after the container cache moves (quiet 1s).
        services.Store.Containers.Connect()
            .ToCollection()
            .Throttle(TimeSpan.FromSeconds(1))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => TriggerRefresh());
    }

    // MARK: - Actions

    /// <summary>Called when the Repos section becomes current.</summary>
    public void OnActivated() => TriggerRefresh();

    /// <summary>A fresh Add Repo panel.</summary>
    public CloneRepoViewModel CreateCloneViewModel()
        => new(_services.Settings, _services.GitProviders, AddRepoAsync, LicensingResources.OpenExternal, null);

    /// <summary>The connected repos as (name, path) pairs, for the Add Repo panel's auto-detected list.</summary>
    public IReadOnlyList<(string Name, string Path)> ConnectedRepos()
    {
        TriggerRefresh();   // just connected it — make sure the list sees it
        // Reads Rows as they stand when this line runs; the refresh started above replaces them
        // only after its background scan finishes.
        return Rows.Select(r => (r.Info.Name, r.Info.Path)).ToList();
    }

    /// <summary>Adds a repo by folder path. Returns false + <see cref="AddStatus"/> when the folder is not a git repo.</summary>
    public async Task<bool> AddRepoAsync(string folderPath)
    {
        // Cleared first so a successful add leaves no earlier error on show.
        AddStatus = "";
        // rev-parse --show-toplevel resolves any folder inside a working tree to that tree's root
        // and fails outside one; for example, /home/x/app/src yields /home/x/app.
        var check = await GitCli.RunAsync(folderPath, "rev-parse --show-toplevel");
        if (!check.Success)
        {
            AddStatus = "Not a git repository: " + folderPath;
            return false;
        }
        // Normalised to a full path with no trailing separator, so the same folder given as "app/"
        // or "app" is stored as one path and the duplicate check below matches it.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(check.StdOut.Trim()));
        _services.Settings.Update(s =>
        {
            if (!s.ManualRepoPaths.Contains(root)) s.ManualRepoPaths.Add(root);
        });
        TriggerRefresh();
        return true;
    }

    /// <summary>Removes a repo from the Repos list.</summary>
    public void RemoveRepo(string path)
    {
        _services.Settings.Update(s => s.ManualRepoPaths.Remove(path));
        TriggerRefresh();
    }

    // MARK: - Refresh

    private async void TriggerRefresh()
    {
        // Only one loop runs at a time; a nested call just flags another pass and returns.
        if (_running) { _again = true; return; }
        _running = true;
        IsRefreshing = true;
        try
        {
            do
            {
                // Reset before taking the snapshots, so any request that arrives during this pass
                // starts a fresh one with fresh data.
                _again = false;
                // The container list, manual paths and known repo keys are copied here, before
                // Task.Run, so the background work never reads the live collections.
                var containers = _services.Store.Containers.Items.ToList();
                var manual = _services.Settings.Current.ManualRepoPaths.ToList();
                // Repos already in _buildFiles skip the compose scan; RefreshCommand clears the
                // dictionary, so a manual refresh rescans every repo.
                var known = _buildFiles.Keys.ToHashSet(StringComparer.Ordinal);
                // The git scan and compose discovery are slow disk work; both run off the UI thread.
                var (repos, newBuildFiles) = await Task.Run(async () =>
                {
                    var r = await _services.GitRepos.RefreshAsync(containers, manual);
                    var files = r
                        .Where(repo => !known.Contains(repo.Path))
                        .ToDictionary(repo => repo.Path, repo => RepoBuildFileScanner.Scan(repo.Path),
                            StringComparer.Ordinal);
                    return (r, files);
                });
                // Scans are merged after the await; entries for repos that have disappeared stay
                // in the dictionary but are simply not looked up by Rebuild.
                foreach (var (path, files) in newBuildFiles) _buildFiles[path] = files;
                MenuGate.Run(() => Rebuild(repos, containers));
            }
            while (_again);
        }
        catch
        {
            // keep the current rows on a failed scan
        }
        finally
        {
            // Runs on both success and failure, so the spinner always stops and IsEmpty matches
            // whatever rows remain.
            _running = false;
            IsRefreshing = false;
            IsEmpty = Rows.Count == 0;
        }
    }

    /// <summary>
    /// Creates one run view model per "repoPath|relativePath" the first time it is asked for and
    /// then reuses it, so an in-flight compose command keeps its state when Rebuild replaces the
    /// rows.
    /// </summary>
    private ComposeRunViewModel ComposeRunFor(string repoPath, string relativePath)
    {
        var key = repoPath + "|" + relativePath;
        if (!_composeRuns.TryGetValue(key, out var run))
            _composeRuns[key] = run = new ComposeRunViewModel(() => _startCompose(repoPath, relativePath));
        return run;
    }

    /// <summary>Brings a compose file up (UpFileAsync, with the endpoint URI). Returns the failure text, or null on success.</summary>
    private async Task<string?> StartComposeAsync(string repoPath, string relativePath)
    {
        // In mock mode it returns explanatory text without touching the backend.
        if (_services.IsMockMode)
            return "The mock engine cannot run compose. Start BoxCar without BOXCAR_MOCK to bring a stack up.";
        var stacks = new StackOperations(_services.Backend, _services.Settings, _services.GitRepos);
        try
        {
            // Moved to the thread pool so the compose run, which may take up to
            // ComposeStartTimeoutSeconds, does not block the caller.
            var outcome = await Task.Run(() => stacks.UpFileAsync(
                repoPath, relativePath, build: false, timeoutSeconds: ComposeStartTimeoutSeconds,
                endpoint: _services.Endpoint?.Uri));
            if (outcome.ExitCode == 0) return null;
            // Keeps the last six non-blank, trimmed output lines; for ten lines of output, lines
            // five to ten are joined with newlines.
            var tail = string.Join(Environment.NewLine, outcome.Output.Split('\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(6));
            // On a timeout the note comes first, then the tail. Otherwise the tail is used, or, if
            // the output had no lines, a sentence with the exit code, or "no exit code" when it is
            // null.
            var message = outcome.TimedOut
                ? (outcome.Note + Environment.NewLine + tail).Trim()
                : tail.Length > 0 ? tail : "docker compose exited with " + (outcome.ExitCode?.ToString() ?? "no exit code") + ".";
            // When the output matches a known exec-format problem, the advice is appended on its
            // own line.
            var advice = _services.ExecFormatAdviceFor(outcome.Output);
            return advice is null ? message : message + Environment.NewLine + advice;
        }
        catch (OperationException e) { return e.Message; }
        catch (Exception e) { return "Couldn't run docker compose: " + e.Message; }
    }

    /// <summary>Remembers (or forgets) a folder node's expand state so it survives row rebuilds.</summary>
    private void SetNodeExpanded(string key, bool expanded)
    {
        // Adding a key that is already present, or removing one that is absent, has no effect.
        if (expanded) _expandedNodes.Add(key);
        else _expandedNodes.Remove(key);
    }

    /// <summary>
    /// Replaces every row. Expand states, scans and compose runs come back from the dictionaries,
    /// so only the row objects are new.
    /// </summary>
    private void Rebuild(IReadOnlyList<RepoInfo> repos, IReadOnlyList<ContainerInfo> containers)
    {
        Rows.Clear();
        foreach (var repo in repos)
        {
            // A container is linked when its compose project is one of the repo's projects;
            // containers with no project never link. Linked containers are ordered by name,
            // ignoring case.
            var linked = containers
                .Where(c => c.ComposeProject is { } p && repo.ComposeProjects.Contains(p))
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(c => new LinkedContainerViewModel(c))
                .ToList();
            // A repo that has not been scanned yet, or whose scan was cleared, gets
            // RepoBuildFiles.Empty until the next pass fills it in.
            var buildFiles = new RepoBuildTreeViewModel(repo.Path,
                _buildFiles.GetValueOrDefault(repo.Path, RepoBuildFiles.Empty),
                isExpanded: _expandedNodes.Contains,
                setExpanded: SetNodeExpanded,
                runFor: file => ComposeRunFor(repo.Path, file));
            // The debug action copies the linked ContainerInfo values into a new list each time it
            // is invoked.
            Rows.Add(new RepoRowViewModel(
                repo, linked,
                openTerminalAt: _openTerminalAt,
                openAgentAt: _openAgentAt,
                debugWithAi: () => _debugWithAi(repo, new List<ContainerInfo>(linked.Select(l => l.Info))),
                removeRepo: RemoveRepo,
                agentsEnabled: _services.AgentsEnabled,
                buildFiles: buildFiles));
        }
        IsEmpty = Rows.Count == 0;
    }
}

/// <summary>
/// Display state and commands for one repo; every value is read from the RepoInfo fixed at
/// construction, so a change needs a new row.
/// </summary>
public sealed class RepoRowViewModel : ViewModelBase
{
    public RepoInfo Info { get; }
    public IReadOnlyList<LinkedContainerViewModel> LinkedContainers { get; }
    public RepoBuildTreeViewModel BuildFiles { get; }

    public RepoRowViewModel(RepoInfo info, IReadOnlyList<LinkedContainerViewModel> linked,
        Action<string, string> openTerminalAt, Action<string, string> openAgentAt,
        Action debugWithAi, Action<string> removeRepo, bool agentsEnabled, RepoBuildTreeViewModel buildFiles)
    {
        BuildFiles = buildFiles;
        ShowAgentActions = agentsEnabled;
        Info = info;
        LinkedContainers = linked;
        DebugWithAiCommand = ReactiveCommand.Create(debugWithAi);
        OpenAgentCommand = ReactiveCommand.Create(() => openAgentAt(info.Path, info.Name));
        OpenTerminalCommand = ReactiveCommand.Create(() => openTerminalAt(info.Path, info.Name));
        // Whether VS Code is installed is read once, when the row is built; the command stays
        // enabled or disabled for the row's lifetime.
        OpenVsCodeCommand = ReactiveCommand.Create(() => VsCodeLauncher.OpenFolder(info.Path),
            System.Reactive.Linq.Observable.Return(VsCodeLauncher.IsInstalled));
        OpenFolderCommand = ReactiveCommand.Create(() => LicensingResources.OpenExternal(info.Path));
        // Enabled only when RemoteUrl is set, which is what the null-forgiving operator depends
        // on.
        OpenRemoteCommand = ReactiveCommand.Create(() => LicensingResources.OpenExternal(Info.RemoteUrl!),
            System.Reactive.Linq.Observable.Return(Info.RemoteUrl is not null));
        RemoveCommand = ReactiveCommand.Create(() => removeRepo(info.Path));
    }

    public bool HasError => Info.Error is not null;
    public string ErrorDisplay => Info.Error ?? "";
    /// <summary>
    /// With no branch it shows "detached @ &lt;sha&gt;" if there is a commit, and otherwise "no
    /// commits".
    /// </summary>
    public string BranchDisplay => Info.Branch ?? (Info.LastCommitSha is { } sha ? "detached @ " + sha : "no commits");
    public bool HasDirty => Info.DirtyCount > 0;
    public string DirtyDisplay => $"{Info.DirtyCount} changed";
    /// <summary>
    /// A null Ahead or Behind counts as zero.
    /// </summary>
    public bool HasAheadBehind => (Info.Ahead ?? 0) > 0 || (Info.Behind ?? 0) > 0;
    /// <summary>
    /// Ahead 2 and Behind 3 give "↑2 ↓3"; Ahead 2 and Behind 0 give "↑2 " with a trailing space;
    /// zero for both gives "".
    /// </summary>
    public string AheadBehindDisplay =>
        (Info.Ahead is > 0 ? $"↑{Info.Ahead} " : "") + (Info.Behind is > 0 ? $"↓{Info.Behind}" : "");
    /// <summary>
    /// LastCommitTime is assumed to be present whenever LastCommitSha is set.
    /// </summary>
    public string LastCommitDisplay =>
        Info.LastCommitSha is not null
            ? $"{Info.LastCommitSha} · {Info.LastCommitSubject} · {FormatRelativeAge(Info.LastCommitTime!.Value)}"
            : "";
    public bool HasLinkedContainers => LinkedContainers.Count > 0;

    public ReactiveCommand<Unit, Unit> DebugWithAiCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenAgentCommand { get; }
    public bool ShowAgentActions { get; }
    public ReactiveCommand<Unit, Unit> OpenTerminalCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenVsCodeCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenFolderCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenRemoteCommand { get; }
    public ReactiveCommand<Unit, Unit> RemoveCommand { get; }

    /// <summary>
    /// Compares both times in UTC. Under a minute, including a future time (negative age), gives
    /// "just now". The output truncates to whole minutes, hours or days below thirty days: for
    /// example, 90 minutes gives "1h ago". From thirty days on, it shows the local short date.
    /// </summary>
    internal static string FormatRelativeAge(DateTimeOffset time)
    {
        var age = DateTimeOffset.UtcNow - time.ToUniversalTime();
        if (age.TotalMinutes < 1) return "just now";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes}m ago";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours}h ago";
        if (age.TotalDays < 30) return $"{(int)age.TotalDays}d ago";
        return time.ToLocalTime().ToString("d");
    }
}

/// <summary>A container spawned by this repo's compose, nested under the repo row.</summary>
public sealed class LinkedContainerViewModel : ViewModelBase
{
    /// <summary>
    /// The tone is computed once from the snapshot, so name, tooltip and dots do not follow later
    /// status changes.
    /// </summary>
    public LinkedContainerViewModel(ContainerInfo info)
    {
        Info = info;
        Name = info.Name;
        Tooltip = info.Name + " — " + info.Status;
        Tone = ContainerHealth.Tone(info);
    }

    public ContainerInfo Info { get; }
    public string Name { get; }
    public string Tooltip { get; }
    public HealthTone Tone { get; }
    /// <summary>
    /// At most one flag is true; a tone other than Success, Warning or Danger leaves all three
    /// false.
    /// </summary>
    public bool DotRunning => Tone == HealthTone.Success;
    public bool DotWarning => Tone == HealthTone.Warning;
    public bool DotError => Tone == HealthTone.Danger;
}
