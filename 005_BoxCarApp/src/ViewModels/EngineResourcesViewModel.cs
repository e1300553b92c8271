/*
 * Backs the Settings panel for the CPU, memory and disk of the engine BoxCar runs itself. Each
 * text field is parsed and checked against the host's capacity, and an accepted value is written
 * to settings at once. Pending resolves those settings into the sizing the next start would use,
 * while Automatic resolves blank settings for the placeholders. Comparing Pending with the
 * engine's active sizing drives the status text and whether a restart is offered, and ApplyCommand
 * performs that restart. Engine status changes and every edit funnel into RaiseDerived, so all
 * dependent text is re-read together.
 */
using System.Reactive;
using BoxCar.Core;
using BoxCar.Core.Models;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// CPU, memory and disk for the engine BoxCar manages, in Settings. Edits write
/// straight to settings, because that is where the choice is stored; what makes
/// them take effect is restarting the engine, which is a separate and explicit
/// act rather than something every keystroke causes.
/// </summary>
public sealed class EngineResourcesViewModel : ViewModelBase
{
    private readonly IOwnedEngineHost _engine;
    private readonly SettingsStore _settings;
    private readonly HostCapacity _host;

    /// <summary>
    /// Fixed for the life of the view model and true only when running on Windows.
    /// </summary>
    public bool ShowWslNote { get; } = OperatingSystem.IsWindows();

    public EngineResourcesViewModel(IOwnedEngineHost engine, SettingsStore settings, HostCapacity? host = null)
    {
        _engine = engine;
        _settings = settings;
        // A supplied capacity replaces the machine's own, and it is what Validate and CapacityText
        // measure against.
        _host = host ?? HostCapacity.Current;

        UserSettings s = settings.Current;
        // Zero in settings means automatic, so it is shown as an empty box and the placeholder's
        // automatic value shows through instead.
        _cpusText = s.EngineCpus > 0 ? s.EngineCpus.ToString() : "";
        _memoryText = s.EngineMemoryMb > 0 ? EngineResources.FormatGb(s.EngineMemoryMb) : "";
        _diskText = s.EngineDiskGb > 0 ? s.EngineDiskGb.ToString() : "";

        // An invalid value is reported rather than applied, and applying after a
        // clean edit is simpler to trust than applying as the person types.
        IObservable<bool> canApply = this.WhenAnyValue(
            x => x.NeedsRestart, x => x.IsValid, x => x.IsApplying,
            (needs, valid, applying) => needs && valid && !applying);
        // Apply is enabled only while a running engine differs from settings, every field is
        // accepted and no restart is in progress. The notifications raised by RaiseDerived and
        // IsApplying are what make it re-evaluate.
        ApplyCommand = ReactiveCommand.CreateFromTask(ApplyAsync, canApply);

        // Engine statuses arrive from a background poller, and every piece of
        // text below is derived from one.
        engine.StatusChanged += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(RaiseEngineChanged);
    }

    /// <summary>
    /// The plural follows the count: 1 gives "1 CPU", and 8 gives "8 CPUs".
    /// </summary>
    public string CapacityText =>
        $"This machine has {_host.Cpus} CPU{(_host.Cpus == 1 ? "" : "s")} and {EngineResources.FormatGb(_host.MemoryMb)} GB of memory.";

    /// <summary>
    /// Resolving a fresh UserSettings gives what the engine picks with nothing set, and it is used
    /// only for the placeholders. Pending resolves the current settings, so it moves with every
    /// accepted edit.
    /// </summary>
    private EngineResources Automatic => _engine.Resolve(new UserSettings());
    private EngineResources Pending => _engine.Resolve(_settings.Current);

    public string CpusPlaceholder => $"Automatic ({Automatic.Cpus})";
    public string MemoryPlaceholder => "Automatic (" + EngineResources.FormatGb(Automatic.MemoryMb) + ")";
    public string DiskPlaceholder => $"Automatic ({Automatic.DiskGb})";

    private string _cpusText;

    public string CpusText
    {
        get => _cpusText;
        set
        {
            // The text is stored before parsing, so the box keeps what was typed even when it is
            // rejected, while settings keep the last accepted value.
            this.RaiseAndSetIfChanged(ref _cpusText, value);
            if (!EngineResources.TryParseCount(value, out int cpus))
            {
                Reject("CPUs must be a whole number, or empty for automatic.");
                return;
            }

            // The setting name lets Validate apply that field's own limit; the lambda writes only
            // once Validate finds no problem.
            Accept(nameof(UserSettings.EngineCpus), cpus, s => s.EngineCpus = cpus);
        }
    }

    private string _memoryText;

    public string MemoryText
    {
        get => _memoryText;
        set
        {
            this.RaiseAndSetIfChanged(ref _memoryText, value);
            // Memory is typed in gigabytes, fractions allowed, but stored in megabytes.
            if (!EngineResources.TryParseGigabytesToMb(value, out int mb))
            {
                Reject("Memory must be a number of gigabytes (6 or 6.5), or empty for automatic.");
                return;
            }

            Accept(nameof(UserSettings.EngineMemoryMb), mb, s => s.EngineMemoryMb = mb);
        }
    }

    private string _diskText;

    public string DiskText
    {
        get => _diskText;
        set
        {
            this.RaiseAndSetIfChanged(ref _diskText, value);
            if (!EngineResources.TryParseCount(value, out int gb))
            {
                Reject("Disk must be a whole number of gigabytes, or empty for automatic.");
                return;
            }

            Accept(nameof(UserSettings.EngineDiskGb), gb, s => s.EngineDiskGb = gb);
        }
    }

    /// <summary>
    /// Rejected text never reaches settings. Only the message changes, and RaiseDerived makes
    /// IsValid false, which turns Apply off.
    /// </summary>
    private void Reject(string message)
    {
        ValidationMessage = message;
        RaiseDerived();
    }

    private void Accept(string setting, int value, System.Action<UserSettings> write)
    {
        // Parsing is not enough on its own: the value is also checked against the host, and only a
        // value with no problem is written.
        string? problem = EngineResources.Validate(setting, value, _host);
        if (problem != null) ValidationMessage = problem;
        else
        {
            ValidationMessage = "";
            _settings.Update(write);
        }

        RaiseDerived();
    }

    /// <summary>
    /// One message is shared by all three fields. A problem in one field replaces any other
    /// message, and the next accepted edit to any field clears it.
    /// </summary>
    private string _validationMessage = "";

    public string ValidationMessage
    {
        get => _validationMessage;
        private set => this.RaiseAndSetIfChanged(ref _validationMessage, value);
    }

    public bool IsValid => ValidationMessage.Length == 0;

    /// <summary>
    /// Restarting is only offered while the engine is running. When it is
    /// stopped the next start uses what was just chosen, so there is nothing to
    /// restart, and offering one would be a button that does nothing visible.
    /// </summary>
    public bool NeedsRestart
    {
        get
        {
            EngineStatus status = _engine.Status;
            bool running = status == EngineStatus.Running;
            // A running engine whose sizing is unknown, because an earlier session started it,
            // counts as needing a restart, since nothing shows that it matches Pending.
            return running && (_engine.ActiveResources == null || _engine.ActiveResources != Pending);
        }
    }

    public string StatusText
    {
        get
        {
            EngineResources pending = Pending;
            switch (_engine.Status)
            {
                case EngineStatus.Starting:
                    return "The engine is starting…";

                case EngineStatus.Running:
                    EngineResources? active = _engine.ActiveResources;
                    return active == null
                        ? "The engine was started by an earlier session, so its sizing is not known. The next start uses " + pending.Describe() + "."
                        : active == pending
                            ? "The engine is running with " + active.Describe() + "."
                            : $"The engine is running with {active.Describe()}. The next start uses {pending.Describe()}.";

                default:
                    return "The engine is stopped. The next start uses " + pending.Describe() + ".";
            }
        }
    }

    /// <summary>
    /// What restarting does *not* give back: a disk that is already larger than
    /// the requested size cannot shrink in place.
    /// </summary>
    public string ShrinkNote
    {
        get
        {
            // Zero means automatic, which never asks for a shrink.
            int requestedGb = _settings.Current.EngineDiskGb;
            if (requestedGb <= 0) return "";

            EngineResources pending = Pending;
            // The note appears only when Pending reports a disk larger than the one requested. For
            // example, a request of 40 with a pending 64 GB disk explains that only a reset gets
            // 40.
            if (requestedGb >= pending.DiskGb) return "";

            return $"The disk is already {pending.DiskGb} GB and cannot shrink in place. "
                + $"Reset engine starts a new one at {requestedGb} GB, deleting every container, image and volume.";
        }
    }

    public bool HasShrinkNote => ShrinkNote.Length > 0;

    public string ResourceNote => _engine.ResourceNote ?? "";
    public bool HasResourceNote => ResourceNote.Length > 0;

    public ReactiveCommand<Unit, Unit> ApplyCommand { get; }

    private bool _isApplying;

    public bool IsApplying
    {
        get => _isApplying;
        private set => this.RaiseAndSetIfChanged(ref _isApplying, value);
    }

    private string _applyStatus = "";

    public string ApplyStatus
    {
        get => _applyStatus;
        private set => this.RaiseAndSetIfChanged(ref _applyStatus, value);
    }

    private async System.Threading.Tasks.Task ApplyAsync()
    {
        IsApplying = true;
        ApplyStatus = "Restarting the engine…";
        try
        {
            // The engine's own status afterwards decides the message: "Engine restarted." or its
            // lowercased state followed by its detail. A thrown exception becomes status text
            // rather than escaping the command.
            await _engine.RestartAsync();
            ApplyStatus = _engine.Status == EngineStatus.Running
                ? "Engine restarted."
                : "Engine " + _engine.Status.ToString().ToLowerInvariant() + ": " + _engine.StatusDetail;
        }
        catch (Exception ex)
        {
            ApplyStatus = "Restart failed: " + ex.Message;
        }
        finally
        {
            // Clearing IsApplying and re-raising the derived values re-enables Apply only if the
            // restarted engine still differs from settings.
            IsApplying = false;
            RaiseEngineChanged();
        }
    }

    /// <summary>
    /// StatusChanged posts this to the UI thread, because it raises properties the view is bound
    /// to.
    /// </summary>
    private void RaiseEngineChanged()
    {
        this.RaisePropertyChanged(nameof(ResourceNote));
        this.RaisePropertyChanged(nameof(HasResourceNote));
        RaiseDerived();
    }

    private void RaiseDerived()
    {
        this.RaisePropertyChanged(nameof(IsValid));
        this.RaisePropertyChanged(nameof(NeedsRestart));
        this.RaisePropertyChanged(nameof(StatusText));
        this.RaisePropertyChanged(nameof(ShrinkNote));
        this.RaisePropertyChanged(nameof(HasShrinkNote));
    }
}
