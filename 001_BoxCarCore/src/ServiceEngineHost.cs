/*
 * Probes an engine that runs as an OS service and publishes whether it answers. The constructor
 * starts a background loop that calls ProbeOnceAsync every interval until Dispose cancels the
 * shared token, and StartAsync runs one extra probe directly. Both paths report through SetStatus,
 * which updates status and detail under the lock and raises StatusChanged only when either one
 * changes. StopAsync does nothing because no process is owned.
 */
using BoxCar.Core.Models;

namespace BoxCar.Core;

/// <summary>
/// When the engine runs as an OS service, BoxCar does not own a process to spawn; it only probes
/// the service periodically. <see cref="StartAsync"/> probes once so <see cref="Status"/> reflects
/// reality on the first frame.
/// </summary>
public sealed class ServiceEngineHost : IEngineHost
{
    private readonly Func<CancellationToken, Task<bool>> _probe;
    private readonly string _endpointDescription;
    private readonly string _startHint;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _gate = new();
    private EngineStatus _status = EngineStatus.Starting;
    private string _statusDetail = "connecting to the engine service";

    public ServiceEngineHost(Func<CancellationToken, Task<bool>> probe, string endpointDescription, string startHint, TimeSpan? interval = null)
    {
        _probe = probe;
        _endpointDescription = endpointDescription;
        _startHint = startHint;
        _interval = interval ?? TimeSpan.FromSeconds(3);
        // The loop starts as soon as the host is constructed, not on StartAsync, and the returned
        // task is discarded.
        _ = Task.Run(() => ProbeLoopAsync(_cts.Token));
    }

    /// <summary>
    /// The platform-specific command a user runs to start the engine service when it is installed
    /// but not running.
    /// </summary>
    public static string StartHintForCurrentOs() =>
        OperatingSystem.IsWindows()
            ? "schtasks /run /tn \"BoxCar Engine\" (as administrator)"
            : "sudo launchctl kickstart system/com.zalreno.boxcar.engine";

    public EngineStatus Status { get { lock (_gate) return _status; } }

    public string StatusDetail { get { lock (_gate) return _statusDetail; } }

    public event EventHandler<EngineStatus>? StatusChanged;

    private void SetStatus(EngineStatus status, string detail)
    {
        lock (_gate)
        {
            // A probe with the same outcome as the last one raises no event, so a healthy engine
            // probed every three seconds fires StatusChanged once.
            if (_status == status && _statusDetail == detail)
            {
                return;
            }

            _status = status;
            _statusDetail = detail;
        }
        // The event is raised after the lock is released.
        StatusChanged?.Invoke(this, status);
    }

    internal async Task ProbeOnceAsync(CancellationToken ct)
    {
        bool ok;
        // Any exception from the probe, cancellation included, counts as a failed probe, so the
        // status becomes Stopped and nothing escapes the loop.
        try { ok = await _probe(ct).ConfigureAwait(false); }
        catch { ok = false; }
        if (ok)
        {
            SetStatus(EngineStatus.Running, $"engine service via {_endpointDescription}");
        }
        else
        {
            SetStatus(EngineStatus.Stopped, $"the engine service is not answering — start it with {_startHint}");
        }
    }

    private async Task ProbeLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await ProbeOnceAsync(ct).ConfigureAwait(false);
            try
            {
                // Cancellation during the wait ends the loop; cancellation during a probe is
                // absorbed above and then caught by the while check.
                await Task.Delay(_interval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    public Task StartAsync(CancellationToken ct = default) => ProbeOnceAsync(ct);

    public Task StopAsync(CancellationToken ct = default) => Task.CompletedTask;

    public void Dispose()
    {
        // Cancelling stops the background loop at its next check or during its current delay.
        _cts.Cancel();
        _cts.Dispose();
    }
}
