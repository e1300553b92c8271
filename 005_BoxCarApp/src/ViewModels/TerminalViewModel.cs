using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using BoxCar.Core;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>What <see cref="TerminalViewModel.OpenAgent"/> did, so the caller can say so.</summary>
public enum AgentOpenResult
{
    /// <summary>No session existed yet — one was launched with the command.</summary>
    Launched,
    /// <summary>A live prior session was already doing the work — the brief was passed on, not relaunched.</summary>
    BusyWithLiveSession,
    /// <summary>The previous process had exited, so it was restarted with the new command.</summary>
    Relaunched,
}

/// <summary>
/// One entry in the "open a terminal at…" menu: a managed repo's working folder.
/// The folder list is handed in through <see cref="TerminalViewModel.RepoSource"/>.
/// </summary>
public sealed class RepoTerminalChoice : ViewModelBase
{
    public RepoTerminalChoice(string name, string path, Action<RepoTerminalChoice> open)
    {
        Name = name;
        Path = path;
        OpenCommand = ReactiveCommand.Create(() => open(this));
    }

    public string Name { get; }
    public string Path { get; }
    public ReactiveUI.ReactiveCommand<Unit, Unit> OpenCommand { get; }
}

/// <summary>The terminal page: its session tabs, the active one, and the repo menu.</summary>
public sealed class TerminalViewModel : ViewModelBase
{
    /// <summary>
    /// The home shell's key; it has no repo path, so CanClose keeps it from ever being closed.
    /// </summary>
    private const string AppSessionKey = "app";
    private TerminalSessionViewModel _activeSession;

    public TerminalViewModel(AppServices services)
    {
        string hint;
        if (!services.IsMockMode)
        {
            var endpoint = services.Endpoint;
            // Shells and docker exec sessions inherit the app's environment, so this is the engine
            // their docker commands reach.
            if (endpoint is not null)
                Environment.SetEnvironmentVariable("DOCKER_HOST", DockerCliLocator.HostValue(endpoint.Uri));
            hint = endpoint is not null
                ? $"DOCKER_HOST is set to {endpoint.Uri} — docker commands hit the {endpoint.Description}."
                : "No engine endpoint found — docker commands use your own configuration.";
        }
        else
        {
            hint = "Mock mode — the shell is real, but no engine is running.";
        }
        EndpointHint = hint;

        AppSession = new TerminalSessionViewModel(
            AppSessionKey, "App", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            repoPath: null, command: null,
            activate: Activate, close: Close);
        Sessions.Add(AppSession);
        _activeSession = AppSession;
        // The first session is marked active directly, because the ActiveSession setter needs a
        // previous session to deactivate.
        AppSession.IsActive = true;

        // Re-theme every session's terminal when the light/dark variant changes.
        if (Application.Current is { } application)
            application.ActualThemeVariantChanged += (_, _) =>
            {
                foreach (var session in Sessions)
                    session.ReapplyTheme();
            };
    }

    /// <summary>
    /// What endpoint this session's docker commands talk to — one short line
    /// under the tab strip, which is the first thing to check when a command
    /// behaves differently here than it did on a terminal window.
    /// </summary>
    public string EndpointHint { get; }

    public TerminalSessionViewModel AppSession { get; }

    /// <summary>Managed repos' working folders, rebuilt from <see cref="RepoSource"/>.</summary>
    public ObservableCollection<RepoTerminalChoice> RepoChoices { get; } = new();
    public Func<IReadOnlyList<(string Name, string Path)>>? RepoSource { get; set; }

    public ObservableCollection<TerminalSessionViewModel> Sessions { get; } = new();

    public TerminalSessionViewModel ActiveSession
    {
        // Switching tabs also moves IsActive between the two sessions.
        get => _activeSession;
        private set
        {
            // Returning on the same session avoids toggling IsActive off and on again.
            if (ReferenceEquals(_activeSession, value)) return;
            _activeSession.IsActive = false;
            this.RaiseAndSetIfChanged(ref _activeSession, value);
            _activeSession.IsActive = true;
        }
    }

    /// <summary>
    /// Opens (or focuses) a shell terminal at a managed repo's working folder.
    /// One session per folder: opening the folder you're already looking at just
    /// brings its tab forward.
    /// </summary>
    public TerminalSessionViewModel OpenRepo(string repoPath, string repoName)
    {
        var folder = Normalize(repoPath);
        // Keys use the normalized path, so "repo/" and "repo" open the same tab.
        var key = "repo:" + folder;
        var existing = Sessions.FirstOrDefault(s => s.Key == key);
        if (existing is not null)
        {
            Activate(existing);
            return existing;
        }

        var session = new TerminalSessionViewModel(
            key, repoName, folder, repoPath: folder, command: null,
            activate: Activate, close: Close);
        Sessions.Add(session);
        Activate(session);
        return session;
    }

    /// <summary>
    /// Opens (or focuses) one agent terminal for a repo, running that agent's
    /// command. Keyed by agent and folder, so two agents on the same repo are two
    /// side-by-side tabs, while starting one that's already going just switches
    /// to it.
    ///
    /// If the session already exists and is live, the new command is passed on
    /// (<see cref="AgentOpenResult.BusyWithLiveSession"/>) — terminal memory
    /// is valuable, and the brief file is the handoff. An exited session is
    /// relaunched (<see cref="AgentOpenResult.Relaunched"/>).
    /// </summary>
    public AgentOpenResult OpenAgent(string repoPath, string repoName, string agentId,
        string agentLabel, string command)
    {
        var folder = Normalize(repoPath);
        // Agent keys include the agent id, so each agent per folder gets its own tab.
        var key = "agent:" + folder + ":" + agentId;
        var tabTitle = repoName + " · " + agentLabel;

        var existing = Sessions.FirstOrDefault(s => s.Key == key);
        if (existing is not null)
        {
            // The command is recorded even when the live process is left running, so Restart
            // launches the new brief.
            existing.SetCommand(command);
            Activate(existing);
            // Only a control that exists and has not exited counts as busy; a session never viewed
            // has no control and is reset instead.
            if (!existing.IsExited && existing.IsLive)
            {
                existing.Announce("New brief ready — press Restart to hand it over.");
                return AgentOpenResult.BusyWithLiveSession;
            }
            existing.ResetSession();
            return AgentOpenResult.Relaunched;
        }

        var session = new TerminalSessionViewModel(
            key, tabTitle, folder, repoPath: folder, command: command,
            activate: Activate, close: Close);
        Sessions.Add(session);
        Activate(session);
        return AgentOpenResult.Launched;
    }

    /// <summary>Rebuilds the menu from <see cref="RepoSource"/>.</summary>
    public void RefreshRepoChoices()
    {
        RepoChoices.Clear();
        // A null source yields an empty menu rather than an error.
        foreach (var entry in RepoSource?.Invoke() ?? Array.Empty<(string Name, string Path)>())
        {
            var name = entry.Name;
            var path = entry.Path;
            RepoChoices.Add(new RepoTerminalChoice(
                name, path, choice => OpenRepo(choice.Path, choice.Name)));
        }
    }

    private void Activate(TerminalSessionViewModel session) => ActiveSession = session;

    private void Close(TerminalSessionViewModel session)
    {
        if (!session.CanClose) return;

        var index = Sessions.IndexOf(session);
        if (index < 0) return;

        // Removed before choosing a neighbor, so the index arithmetic works on the remaining list.
        Sessions.RemoveAt(index);
        if (ReferenceEquals(_activeSession, session))
            ActiveSession = Sessions[Math.Clamp(index - 1, 0, Sessions.Count - 1)];
        // The process is killed last, after the tab has already left the list.
        session.Kill();
    }

    private static string Normalize(string path)
    {
        // Invalid paths are kept as given, so keys still compare the raw string.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch { return path; }
    }
}
