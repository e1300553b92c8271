using System.Reactive;
using BoxCar.Core.Compose;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// One repo's files, grouped into branches the way the project list groups stacks: a
/// Dockerfiles branch and a Compose files branch, each holding every build file in the
/// repo's tree at any depth.
/// </summary>
public sealed class RepoBuildTreeViewModel
{
    public RepoBuildTreeViewModel(
        string repoPath,
        RepoBuildFiles files,
        Func<string, bool> isExpanded,
        Action<string, bool> setExpanded,
        Func<string, ComposeRunViewModel>? runFor = null)
    {
        // Each branch gets its own key: opening one and not the other is a normal state,
        // and sharing a flag would make them impossible to tell apart.
        var dockerfileItems = files.Dockerfiles
            .Select(d => (object)new DockerfileItemViewModel(d)).ToList();

        // The key includes the repo path and the relative path, e.g.
        // "/src/app|compose|deploy/docker-compose.yml", so two repos with the same file layout
        // keep separate states.
        var composeItems = files.ComposeFiles
            .Select(c =>
            {
                // A compose file is an expander in its own right (its services), unlike a
                // Dockerfile, which has nothing beneath it — so its open state is persisted
                // per file, the way a stack or a project's is.
                var key = repoPath + "|compose|" + c.RelativePath;

                return (object)new ComposeFileItemViewModel(
                    c,
                    isExpanded(key),
                    v => setExpanded(key, v),
                    runFor?.Invoke(c.RelativePath));
            })
            .ToList();

        // The branch keys "|dockerfiles" and "|compose" are distinct from each other and from
        // per-file keys, which always carry a further "|" and a path after "|compose".
        Dockerfiles = new BuildBranchViewModel(
            "Dockerfiles", dockerfileItems, "No Dockerfiles in this repo.",
            isExpanded(repoPath + "|dockerfiles"),
            v => setExpanded(repoPath + "|dockerfiles", v));

        ComposeFiles = new BuildBranchViewModel(
            "Compose files", composeItems, "No compose files in this repo.",
            isExpanded(repoPath + "|compose"),
            v => setExpanded(repoPath + "|compose", v));
    }

    public BuildBranchViewModel Dockerfiles { get; }

    public BuildBranchViewModel ComposeFiles { get; }
}

/// <summary>
/// An expand/collapse state every repo element shares: a branch and a compose file. One
/// toggle and one flag each, reported back so it can be remembered.
/// </summary>
public abstract class ExpandableViewModel : ViewModelBase
{
    private readonly Action<bool> _onExpandedChanged;

    // The initial value is the caller's remembered state, handed in rather than left to a
    // field initializer: the first expansion has to show up if the window was closed with
    // it open, not just the ones toggled afterwards.
    private bool _isExpanded;

    protected ExpandableViewModel(bool isExpanded, Action<bool> onExpandedChanged)
    {
        _isExpanded = isExpanded;
        _onExpandedChanged = onExpandedChanged;

        ToggleExpandCommand =
            ReactiveCommand.Create(() => { IsExpanded = !IsExpanded; });
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // The early return keeps the callback from firing when a binding writes back the same
            // value, so the remembered state is only written on a real change.
            if (_isExpanded == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _isExpanded, value);
            // Called after the field changes, so the callback always stores the value now shown.
            _onExpandedChanged(value);
        }
    }

    /// <summary>
    /// Toggles the element. The header button is one, and so is the whole title row beside
    /// it, so the click target is the row rather than the letters.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ToggleExpandCommand { get; }
}

/// <summary>
/// A collapsible section of repo files. Its own class rather than a flag on each entry
/// so the Dockerfiles and Compose files sections share one chevron, one count, and one
/// empty state, and expand or collapse independently of each other.
/// </summary>
public sealed class BuildBranchViewModel(
    string title,
    IReadOnlyList<object> items,
    string emptyText,
    bool isExpanded,
    Action<bool> onExpandedChanged)
    : ExpandableViewModel(isExpanded, onExpandedChanged)
{
    public string Title { get; } = title;

    public IReadOnlyList<object> Items { get; } = items;

    public string EmptyText { get; } = emptyText;

    public bool IsEmpty => Items.Count == 0;

    public string CountDisplay => Items.Count.ToString();
}

/// <summary>
/// A Dockerfile: the project it belongs to, its environment if it has one, its path,
/// and its build stages.
/// </summary>
public sealed class DockerfileItemViewModel(DockerfileEntry entry)
{
    public string Project => entry.Project;

    public string? Environment => entry.Environment;

    public bool HasEnvironment => Environment is not null;

    public string RelativePath => entry.RelativePath;

    public bool HasStages => entry.Stages.Count > 0;

    public string StagesDisplay => "stages: " + string.Join(" · ", entry.Stages);
}

/// <summary>
/// A docker-compose file: its nested services. Expandable, and — when it has services —
/// offering Start, because bringing the stack up needs a chosen target.
///
/// <para>The expand flag is <i>persisted</i>, not a private toggle: set it once and the
/// services stay drawn after the window is reopened or the callers reload, the way a
/// stack's header flag does.</para>
/// </summary>
public sealed class ComposeFileItemViewModel : ExpandableViewModel
{
    private readonly ComposeFileEntry _entry;

    public ComposeFileItemViewModel(
        ComposeFileEntry entry, bool isExpanded, Action<bool> onExpandedChanged,
        ComposeRunViewModel? run = null)
        : base(isExpanded, onExpandedChanged)
    {
        _entry = entry;
        Run = run;

        Services = entry.Services.Select(s => new ComposeServiceItemViewModel(s)).ToList();
    }

    public string RelativePath => _entry.RelativePath;

    /// <summary>
    /// What the Start action runs against a target, or null when this file is not given
    /// one. Null says the file itself is not wired, so its Start hides.
    /// </summary>
    public ComposeRunViewModel? Run { get; }

    /// <summary>
    /// Whether the Start button is offered at all: wired to a run, parsed without error,
    /// and declaring at least one service.
    /// </summary>
    public bool CanStart => Run is not null && !HasError && Services.Count > 0;

    public IReadOnlyList<ComposeServiceItemViewModel> Services { get; }

    public bool HasError => _entry.Error is not null;

    public string ErrorDisplay => _entry.Error ?? "";

    public bool HasNoServices => !HasError && Services.Count == 0;

    /// <summary>
    /// An error takes precedence over the count, so an unparsed file never reads "0 services".
    /// </summary>
    public string CountDisplay => HasError ? "unreadable" : Services.Count is 1
        ? "1 service"
        : $"{Services.Count} services";
}

/// <summary>
/// One compose service: its name and either its image or the context its image is
/// built from (<c>build: ./web</c>), with that context marked as such. The marker is
/// part of the string, not styling.
/// </summary>
public sealed class ComposeServiceItemViewModel(ComposeServiceEntry service)
{
    public string Name => service.Name;

    /// <summary>
    /// The image wins when both are set; with neither, the detail is empty rather than null.
    /// </summary>
    public string Detail => service.Image
        ?? (service.BuildContext is null ? "" : "build " + service.BuildContext);
}

/// <summary>
/// Request/response state for bringing a compose stack up against one target, shared by
/// everything that can offer that action. Busy while the request is open; a failure is
/// shown until one is next attempted.
///
/// <para>Exists because the same flow lives in more than one place, so the state is one
/// object they all bind to rather than something any one of them owns alone.</para>
/// </summary>
public sealed class ComposeRunViewModel : ViewModelBase
{
    // Returns null on success, or the message when it failed.
    private readonly Func<Task<string?>> _start;

    public ComposeRunViewModel(Func<Task<string?>> start)
    {
        _start = start;
        // The command's can-execute follows IsStarting, so the button greys out while a start is
        // open.
        StartCommand = ReactiveCommand.CreateFromTask(
            StartAsync, this.WhenAnyValue(x => x.IsStarting, busy => !busy));
    }

    public ReactiveCommand<Unit, Unit> StartCommand { get; }

    private bool _isStarting;

    public bool IsStarting
    {
        get => _isStarting;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isStarting, value);
            this.RaisePropertyChanged(nameof(StartText));
        }
    }

    public string StartText => IsStarting ? "Starting…" : "Start";

    private string _error = "";

    public string Error
    {
        get => _error;
        private set
        {
            this.RaiseAndSetIfChanged(ref _error, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => Error.Length > 0;

    public async Task StartAsync()
    {
        // Guards direct calls that bypass the command, so two starts never overlap on the same
        // state.
        if (IsStarting)
        {
            return;
        }

        Error = "";
        IsStarting = true;

        try
        {
            var result = await _start();
            // A null result clears the error; any string, even empty-looking text, is shown as the
            // failure.
            Error = result ?? "";
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsStarting = false;
        }
    }
}
