using System.Runtime.InteropServices;

namespace BoxCar.Engined;

/// <summary>
/// The engine's process model, shared by every platform (spec-008 §D2): run a host in the
/// foreground, keep it running, stop it cleanly when the service manager says so.
/// </summary>
internal static class EngineDaemon
{
    /// <summary>How long the engine gets to stop cleanly.</summary>
    private static readonly TimeSpan StopBudget = TimeSpan.FromSeconds(45);

    /// <summary>How often to re-read the guest's container list and correct gvproxy's port forwards (BoxCar#69).</summary>
    private static readonly TimeSpan ForwardInterval = TimeSpan.FromSeconds(2);

    /// <summary>How often to check that the engine is still running (spec-008 §D6).</summary>
    private static readonly TimeSpan SuperviseInterval = TimeSpan.FromSeconds(30);

    /// <summary>Run the engine's host in the foreground until SIGTERM/SIGINT, then stop it.</summary>
    /// <returns>The process exit code.</returns>
    public static async Task<int> RunAsync(BoxCar.Core.EngineLayout layout)
    {
        // Returns before any layout or host is created, so nothing is touched on disk on Linux.
        if (OperatingSystem.IsLinux())
        {
            Console.Error.WriteLine(
                "engined: on Linux the engine is the system dockerd, already a service — `sudo BoxCar.Engined install` enables it at boot.");
            return 3;
        }
        if (layout.IsSystem && OperatingSystem.IsMacOS() && !System.Environment.IsPrivilegedProcess)
        {
            // launchd runs machine-wide services as root already; this only matters by hand.
            Console.Error.WriteLine("engined: run --system needs root (it is started by launchd as a LaunchDaemon)");
            return 1;
        }
        // Done before the engine starts, so a user logging off does not end the foreground
        // process.
        if (OperatingSystem.IsWindows())
            WindowsConsole.IgnoreLogoff();
        layout.EnsureCreated();

        var settings = new BoxCar.Core.SettingsStore(Path.Combine(layout.DataRoot, "settings.json"));

        // Every platform other than macOS gets the WSL host, since Linux has already returned
        // above.
        using var host = !OperatingSystem.IsMacOS()
            ? (BoxCar.Core.IEngineHost)new BoxCar.Engine.Windows.Wsl.WslEngineHost(null, layout, settings.Reload, null)
            : new BoxCar.Engine.Mac.Vm.VfkitEngineHost(layout, settings.Reload);

        // Written from the status event and read by the supervisor loop; once true it never
        // resets.
        var everRunning = false;
        host.StatusChanged += (_, status) =>
        {
            everRunning |= status == BoxCar.Core.Models.EngineStatus.Running;
            Log($"engine {status}: {host.StatusDetail}");
        };

        using var stop = new CancellationTokenSource();
        using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // Cancelling the default action keeps the process alive so the engine gets a clean
            // stop instead of the runtime exiting at once.
            context.Cancel = true;
            Log($"{context.Signal} — stopping the engine");
            stop.Cancel();
        });
        using var onIntr = PosixSignalRegistration.Create(PosixSignal.SIGINT, context =>
        {
            context.Cancel = true;
            Log($"{context.Signal} — stopping the engine");
            stop.Cancel();
        });

        Log($"starting ({layout.Scope} layout, data in {layout.DataRoot}, serving {layout.DockerHost})");
        try
        {
            // If the first start throws anything but a requested cancellation, the exception
            // leaves the method without stopping the host, and Main reports it with exit code 1.
            await host.StartAsync(stop.Token).ConfigureAwait(false);

            // Forward the engine container's published ports from gvproxy to the guest
            // daemon (mac only — on Windows port_proxy does this from inside the distro).
            var forwarding = host is BoxCar.Engine.Mac.Vm.VfkitEngineHost vm
                ? ForwardPortsAsync(vm, layout, stop.Token)
                : Task.CompletedTask;

            // Only returns by throwing on cancellation, so the await on forwarding is reached only
            // once stop is requested.
            await SuperviseAsync(host, () => everRunning, stop.Token).ConfigureAwait(false);
            await forwarding.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // stopping
        }

        // A fresh token, because stop is already cancelled here; the host gets up to 45 seconds
        // before force cancels the stop.
        using var force = new CancellationTokenSource(StopBudget);
        try
        {
            await host.StopAsync(force.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed or timed-out stop is only logged, and the exit code stays 0.
            Log("stop did not finish cleanly: " + ex.Message);
        }
        Log("stopped");
        return 0;
    }

    /// <summary>
    /// Keep the engine running (spec-008 §D6): poll its status, and when it is not running
    /// again — it was torn down, its VM crashed, a hook unloaded it — start it once more.
    /// Returns when <paramref name="ct"/> is cancelled.
    /// </summary>
    private static async Task SuperviseAsync(BoxCar.Core.IEngineHost host, Func<bool> everRunning, CancellationToken ct)
    {
        while (true)
        {
            // The first check comes 30 seconds after start, so a slow initial start is not retried
            // at once.
            await Task.Delay(SuperviseInterval, ct).ConfigureAwait(false);
            var status = host.Status;
            // Idle counts as down only before the engine has ever been Running; once it has run,
            // Idle is left alone.
            var wants = status is BoxCar.Core.Models.EngineStatus.Unknown or BoxCar.Core.Models.EngineStatus.Stopped or BoxCar.Core.Models.EngineStatus.Error
                     || (status == BoxCar.Core.Models.EngineStatus.Idle && !everRunning());
            if (!wants) continue;

            Log($"engine is {status} — starting it again");
            try
            {
                await host.StartAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation is rethrown so RunAsync proceeds to stop; any other start failure
                // is logged and retried on the next tick.
                throw;
            }
            catch (Exception ex)
            {
                Log("start failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Keep each container's port forward pointed at the right guest socket. A recreated
    /// container (dotnet run, image update) gets a new bridge IP; the guest's port_proxy
    /// retargets IP-sourced connections to it, but non-IP ones stick, so gvproxy's report
    /// goes stale without this loop. Runs until <paramref name="ct"/> is cancelled.
    /// </summary>
    private static async Task ForwardPortsAsync(BoxCar.Engine.Mac.Vm.VfkitEngineHost host, BoxCar.Core.EngineLayout layout, CancellationToken ct)
    {
        // Its own connection and forwarder, disposed when the loop ends.
        using var backend = new BoxCar.Core.Backends.DockerDotNetBackend(layout.DockerHost);
        using var forwarder = new BoxCar.Engine.Mac.Vm.GvproxyPortForwarder(host.GvproxyApiSocketPath, "192.168.127.2");
        while (!ct.IsCancellationRequested)
        {
            // While the engine is not Running the loop just waits, so no connection to the guest
            // is tried.
            if (host.Status == BoxCar.Core.Models.EngineStatus.Running)
            {
                try
                {
                    var containers = await backend.ListContainersAsync(ct).ConfigureAwait(false);
                    await forwarder.ReconcileAsync(containers, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch
                {
                    // Transient: the guest moving, a socket mid-reply. The next tick corrects it.
                }
            }
            try
            {
                // Cancellation during the wait ends the loop quietly rather than faulting the task
                // RunAsync awaits.
                await Task.Delay(ForwardInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
        }
    }

    internal static void Log(string message)
        => Console.WriteLine($"{DateTimeOffset.Now:O} {message}");
}
