using System.Collections.ObjectModel;
using System.Reactive;
using BoxCar.App.Controls;
using BoxCar.Core;
using BoxCar.Core.Models;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// State behind the container detail pane — header, log tail, stats sparklines,
/// and a raw inspect dump (T034/T036).
/// </summary>
public sealed class ContainerDetailViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Past this cap the oldest lines are dropped one by one from the front.
    /// </summary>
    private const int MaxLogLines = 10_000;

    private readonly AppServices _services;
    private readonly CancellationTokenSource _cts = new();
    private ContainerInfo _info;
    private bool _inspectLoaded;
    private int _selectedTabIndex;
    private string _inspectJson = "";
    private string _logAdvice = "";
    private StatsSample? _previousStats;

    // Percent series share a 0–100 axis; throughput series share a bytes/second
    // axis and use the rate formatter for their labels — one group per axis kind.
    private const string Percent = "percent";
    private const string Throughput = "throughput";

    /// <summary>Set once something in the log stream strongly implies exec is what's needed (#153).</summary>
    public string LogAdvice
    {
        get => _logAdvice;
        private set
        {
            this.RaiseAndSetIfChanged(ref _logAdvice, value);
            this.RaisePropertyChanged(nameof(HasLogAdvice));
        }
    }
    public bool HasLogAdvice => LogAdvice.Length > 0;

    internal void AddLogLine(LogLine line)
    {
        LogLines.Add(line);
        Lines.Add(new LogRow(line));
        while (LogLines.Count > MaxLogLines)
        {
            LogLines.RemoveAt(0);
            Lines.RemoveAt(0);
        }
        // Only the first matching advice is kept; later lines are not checked once advice is set.
        if (!HasLogAdvice)
        {
            string? advice = _services.ExecFormatAdviceFor(line.Text);
            if (advice != null) LogAdvice = advice;
        }
    }

    private const int InspectTab = 1;
    private const int TerminalTab = 3;
    private const int FilesTab = 4;

    public ObservableCollection<LogLine> LogLines { get; } = new();
    /// <summary>The Logs tab's rows, one for each of <see cref="LogLines"/>, in colour.</summary>
    public ObservableCollection<LogRow> Lines { get; } = new();
    public StatsSeriesViewModel Cpu { get; } = new("CPU",
        "Brush.Chart.Series1", v => $"{v:F1}%", Percent, fixedMax: 100);
    public StatsSeriesViewModel Memory { get; } = new("Memory",
        "Brush.Chart.Series2", v => $"{v:F1}%", Percent, fixedMax: 100);
    public StatsSeriesViewModel NetRx { get; } = new("Net ↓",
        "Brush.Chart.Series3", FormatRate, Throughput);
    public StatsSeriesViewModel NetTx { get; } = new("Net ↑",
        "Brush.Chart.Series4", FormatRate, Throughput);
    public StatsSeriesViewModel DiskRead { get; } = new("Disk read",
        "Brush.Chart.Series5", FormatRate, Throughput);
    public StatsSeriesViewModel DiskWrite { get; } = new("Disk write",
        "Brush.Chart.Series6", FormatRate, Throughput);

    /// <summary>All six series at once, in legend order — one chart per container
    /// instead of one per series. CPU and memory share the percent axis; the
    /// network and disk series plot against the shared throughput axis.</summary>
    public IReadOnlyList<IChartSeries> ChartSeries { get; }

    /// <summary>Browses and manages the container's filesystem (T080).</summary>
    public ContainerFilesViewModel Files { get; }

    /// <summary>Launches a shell inside the container in an external terminal (T037).</summary>
    public ReactiveCommand<Unit, Unit> ExecCommand { get; }
    /// <summary>Hands this container's status and recent logs to the in-app AI agent.</summary>
    public ReactiveCommand<Unit, Unit> DebugWithAiCommand { get; }
    public bool CanExec => ExecLauncher.IsSupported && !_services.IsMockMode;
    public bool CanDebugWithAi { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public ContainerDetailViewModel(
        AppServices services, ContainerInfo info, AgentHandoff handoff,
        Action? onClose = null)
    {
        _services = services;
        _info = info;
        // Legend order follows this array.
        ChartSeries = new IChartSeries[] { Cpu, Memory, NetRx, NetTx, DiskRead, DiskWrite };
        Files = new ContainerFilesViewModel(services.Backend, info.Id, _cts.Token);
        ExecCommand = ReactiveCommand.Create(LaunchExecTerminal);
        CloseCommand = ReactiveCommand.Create(() => onClose?.Invoke());
        CanDebugWithAi = handoff.CanDebug(info);
        DebugWithAiCommand = ReactiveCommand.CreateFromTask(() =>
            handoff.DebugContainerAsync(Info, LogLines.ToArray()));
        // Both streams run unawaited for the view model's lifetime and stop when Dispose cancels
        // the token.
        _ = StreamLogsAsync(_cts.Token);
        _ = StreamStatsAsync(_cts.Token);
    }

    public ContainerInfo Info
    {
        get => _info;
        private set
        {
            this.RaiseAndSetIfChanged(ref _info, value);
            // Both are derived from the container's state, so bound controls need telling.
            this.RaisePropertyChanged(nameof(CanOpenTerminal));
            this.RaisePropertyChanged(nameof(TerminalUnavailableReason));
        }
    }

    internal void UpdateInfo(ContainerInfo info) => Info = info;

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedTabIndex, value);
            switch (value)
            {
                // Inspect loads once, on first visit; the flag is set before the await so a quick
                // re-selection does not fetch twice.
                case InspectTab when !_inspectLoaded: _ = LoadInspectAsync(); break;
                case TerminalTab: /* Terminal session starts on demand — see EnsureTerminalSession. */ break;
                case FilesTab: Files.EnsureLoaded(); break;
            }
        }
    }

    /// <summary>An in-app PTY session running <c>docker exec -it &lt;container&gt; /bin/sh</c>
    /// (or bash), plugged into the detail pane's Terminal tab. Created lazily on the
    /// first <see cref="EnsureTerminalSession"/> call so containers nobody fires a shell
    /// at don't each pay for a background PTY.</summary>
    public TerminalSessionViewModel? TerminalSession { get; private set; }

    public bool CanOpenTerminal => !_services.IsMockMode && Info.State == ContainerState.Running;
    public string TerminalUnavailableReason => _services.IsMockMode
        ? "Mock mode has no real engine, so there is no container to open a shell in."
        : $"The container is {Info.State.ToString().ToLowerInvariant()} — start it to open a shell.";

    public void EnsureTerminalSession()
    {
        // A stopped container or mock mode gets no session; a later call can create one once the
        // container runs.
        if (TerminalSession != null || !CanOpenTerminal) return;
        TerminalSession = new TerminalSessionViewModel(
            "container:" + Info.Id,
            Info.Name,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            repoPath: null,
            command: null,
            activate: _ => { },
            close: _ => { },
            // No -w: docker exec starts in the image's own WORKDIR.
            processPath: DockerCliLocator.DockerBinary,
            processArgs: new[]
            {
                "exec", "-it", Info.Id,
                // Prefer bash, fall back to sh for distros that don't ship it (Alpine).
                "/bin/sh", "-c", "command -v bash >/dev/null 2>&1 && exec bash || exec sh",
            });
        this.RaisePropertyChanged(nameof(TerminalSession));
    }

    public string InspectJson
    {
        get => _inspectJson;
        private set => this.RaiseAndSetIfChanged(ref _inspectJson, value);
    }

    private async Task StreamLogsAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var line in _services.Backend.StreamLogsAsync(
                Info.Id, follow: true, tail: "500", ct))
            {
                // Each line is appended on the UI thread because Lines is bound to the view.
                var captured = line;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => AddLogLine(captured));
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any other failure ends the stream with a marker line; there is no reconnect.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                var ended = new LogLine("— log stream ended —", false, null);
                LogLines.Add(ended);
                Lines.Add(new LogRow(ended));
            });
        }
    }

    private async Task StreamStatsAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var sample in _services.Backend.StreamStatsAsync(Info.Id, ct))
            {
                var captured = sample;
                // First sample has no predecessor — rates are zero until the next tick.
                var previous = _previousStats;
                // Rates need two samples: they are the deltas of cumulative counters between
                // consecutive ticks.
                var rates = previous is null
                    ? StatsRates.Zero
                    : StatsRates.Between(previous, captured);
                // Only the streaming loop touches _previousStats, so it is read and written off
                // the UI thread without a lock.
                _previousStats = captured;

                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    Cpu.Push(captured.CpuPercent);
                    Memory.Push(captured.MemPercent,
                        $"{captured.MemPercent:F0}% · {FormatBytes(captured.MemUsageBytes)}");
                    NetRx.Push(rates.NetRxBytesPerSecond);
                    NetTx.Push(rates.NetTxBytesPerSecond);
                    DiskRead.Push(rates.DiskReadBytesPerSecond);
                    DiskWrite.Push(rates.DiskWriteBytesPerSecond);
                });
            }
        }
        catch (OperationCanceledException) { }
        catch { /* stats unavailable for this container */ }
    }

    /// <summary>Bytes/second into KiB/s, MiB/s, or GiB/s for series labels; anything
    /// below one KiB/s reads as <c>0 B/s</c>.</summary>
    public static string FormatRate(double bytesPerSecond) => bytesPerSecond switch
    {
        >= 1 << 30 => $"{bytesPerSecond / (1 << 30):F1} GiB/s",
        >= 1 << 20 => $"{bytesPerSecond / (1 << 20):F1} MiB/s",
        >= 1 << 10 => $"{bytesPerSecond / (1 << 10):F0} KiB/s",
        _ => "0 B/s",
    };

    /// <summary>
    /// Thresholds are binary: 1,536 bytes reads "1.5 KiB" and 1,000 bytes reads "1000 B".
    /// </summary>
    public static string FormatBytes(ulong bytes) => bytes switch
    {
        >= 1 << 30 => $"{bytes / (double)(1UL << 30):F1} GiB",
        >= 1 << 20 => $"{bytes / (double)(1UL << 20):F1} MiB",
        >= 1 << 10 => $"{bytes / (double)(1UL << 10):F1} KiB",
        _ => $"{bytes} B",
    };

    private async Task LoadInspectAsync()
    {
        // The flag stays set on failure, so the error text remains and is not retried.
        _inspectLoaded = true;
        try
        {
            InspectJson = await _services.Backend.InspectContainerAsync(Info.Id, _cts.Token);
        }
        catch (Exception ex)
        {
            InspectJson = "// inspect failed: " + ex.Message;
        }
    }

    private void LaunchExecTerminal()
    {
        if (!CanExec) return;
        ExecLauncher.OpenShell(Info.ShortId, Info.Name, _services.Endpoint?.Uri);
    }

    public void Dispose()
    {
        // The PTY is killed before cancelling so the shell does not outlive the pane; the token
        // also stops the log, stats and file operations.
        TerminalSession?.Kill();
        _cts.Cancel();
        _cts.Dispose();
    }
}
