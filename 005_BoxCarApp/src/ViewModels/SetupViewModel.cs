/*
 * Drives the first-run setup screen from the setup service's current report. Rebuild lists the
 * unmet items and re-raises the texts and buttons computed from that report, and the constructor
 * calls it once. InstallAsync runs the checker on the installable items, streams progress lines
 * into the log, records whether a restart was asked for, then calls RecheckAsync, which
 * re-evaluates and rebuilds. IsBusy stops overlapping installs and gates the install and restart
 * buttons.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Avalonia.Threading;
using BoxCar.Core.Prerequisites;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// First-run setup, shown instead of the main window while something is
/// missing: what's missing, what BoxCar will do about it (installing what
/// can be installed), and what they'd do themselves if not.
/// </summary>
public sealed class SetupViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private bool _isBusy;
    private string _statusText = "";
    private bool _statusIsError;
    private string _logText = "";
    /// <summary>
    /// Set only when an install outcome asks for a restart and never cleared, so the restart button
    /// stays available once offered.
    /// </summary>
    private bool _restartOffered;
    /// <summary>
    /// Accumulates every progress line; LogText is replaced with its full text after each append.
    /// </summary>
    private readonly StringBuilder _log = new();

    public SetupViewModel(AppServices services)
    {
        _services = services;
        Rebuild();
    }

    // ---- What's being asked ----

    public string Heading => _services.Setup.Report.RestartPending
        ? "Restart to finish setting up BoxCar"
        : "BoxCar needs a few things from this machine";

    public string Intro => _services.Setup.Report.RestartPending
        ? "Everything is installed. Windows has to restart before the engine can start."
        : _services.Setup.Report.CanClearGate
            ? "BoxCar can install these for you. It will ask for permission once, then do the rest."
            : "These have to be in place before the engine can run.";

    public string SkipHint =>
        "If you think BoxCar has this wrong, start it with BOXCAR_SKIP_PREREQS=1 to bypass this check.";

    public bool ShowSkipHint => !_services.Setup.Report.CanClearGate;

    public ObservableCollection<PrerequisiteRowViewModel> Items { get; } = new();

    // ---- Actions ----

    public bool CanInstall => !IsBusy && _services.Setup.Report.Installable.Count > 0;

    public string InstallLabel => _services.Setup.Report.Blocking.Any(i => i.NeedsElevation)
        ? "Install (needs permission)"
        : "Install what's missing";

    /// <summary>Only offered once an install actually reported that Windows
    /// paused — a generic nag otherwise.</summary>
    public bool CanRestart => _restartOffered && !IsBusy;

    /// <summary>
    /// CanInstall and CanRestart read IsBusy, so each change re-raises both.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isBusy, value);
            this.RaisePropertyChanged(nameof(CanInstall));
            this.RaisePropertyChanged(nameof(CanRestart));
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    public bool HasStatus => StatusText.Length > 0;

    public bool StatusIsError
    {
        get => _statusIsError;
        private set => this.RaiseAndSetIfChanged(ref _statusIsError, value);
    }

    public string LogText
    {
        get => _logText;
        private set
        {
            this.RaiseAndSetIfChanged(ref _logText, value);
            this.RaisePropertyChanged(nameof(HasLog));
        }
    }

    public bool HasLog => LogText.Length > 0;

    /// <summary>True once there's nothing to do here — the host flips to
    /// the main window.</summary>
    public bool IsGateClear => _services.Setup.Decision != GateDecision.Blocking;

    // ---- Commands ----

    public async Task InstallAsync()
    {
        // A second call while an install is running returns at once instead of starting another.
        if (IsBusy) return;
        IsBusy = true;
        Status("", false);
        try
        {
            var plan = _services.Setup.Report.Installable;
            // The plan is the report's installable list as read at this moment. Progress lines
            // arrive through Append.
            var outcome = await _services.Setup.Checker.InstallAsync(
                plan, new Progress<string>(Append));
            if (outcome.RestartRequired)
            {
                _restartOffered = true;
                this.RaisePropertyChanged(nameof(CanRestart));
            }
            // A non-empty restart instruction is joined to the summary with a space, so "A" and
            // "B" give "A B". An unsuccessful outcome marks the status as an error.
            Status(outcome.RestartInstruction is { Length: > 0 } extra
                ? outcome.Summary + " " + extra
                : outcome.Summary,
                !outcome.Success);
            // Re-checking after the install makes the items list and buttons reflect what is still
            // missing.
            await RecheckAsync();
        }
        catch (Exception ex)
        {
            Status("Setup failed: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task RecheckAsync()
    {
        // This model rebuilds directly after evaluating rather than waiting for a Changed event.
        await _services.Setup.EvaluateAsync();
        Rebuild();
    }

    public async Task RestartMachineAsync()
    {
        // Only a failed attempt is reported; when the restart starts, the screen is left as it is.
        var started = await _services.Setup.Checker.TryRestartAsync();
        if (!started)
        {
            Status("BoxCar could not start the restart — please restart this machine yourself.", true);
        }
    }

    private void Rebuild()
    {
        Items.Clear();
        foreach (var item in _services.Setup.Report.Unmet)
        {
            Items.Add(new PrerequisiteRowViewModel(item));
        }
        // These values are computed from the report, so bindings need them raised after it
        // changes. HasStatus and CanRestart track other state and are raised where that state
        // changes.
        foreach (var property in new[]
        {
            nameof(Heading), nameof(Intro), nameof(SkipHint), nameof(ShowSkipHint),
            nameof(CanInstall), nameof(InstallLabel), nameof(IsGateClear),
        })
        {
            this.RaisePropertyChanged(property);
        }
    }

    private void Status(string text, bool isError)
    {
        StatusText = text;
        StatusIsError = isError;
        // HasStatus is derived from StatusText, so it has to be raised by hand.
        this.RaisePropertyChanged(nameof(HasStatus));
    }

    private void Append(string line)
    {
        // IProgress doesn't promise the UI thread, and the log is bound.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-posts itself to the UI thread and returns, so every append and LogText update
            // happens there.
            Dispatcher.UIThread.Post(() => Append(line));
            return;
        }
        _log.AppendLine(line);
        LogText = _log.ToString();
    }
}
