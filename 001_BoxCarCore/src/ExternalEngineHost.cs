/*
 * Tracks and controls a Docker engine at an endpoint BoxCar does not own. When there is an
 * endpoint, the constructor starts a background loop that probes it every three seconds and sets
 * Running or Stopped until Dispose cancels it. StartAsync and StopAsync run the product's own CLI
 * command, located through ResolveTool, and set Starting, Error, Degraded or Stopped. Both paths
 * share the status and its detail under _gate, and StatusChanged is raised only when one of them
 * changes.
 */
using System.Diagnostics;
using BoxCar.Core.Models;
using BoxCar.Core.Prerequisites;

namespace BoxCar.Core;

/// <summary>A Docker engine that BoxCar does not own; polled for liveness and started or stopped through its own CLI where possible.</summary>
public sealed class ExternalEngineHost : IEngineHost, IDisposable
{
    private readonly DockerEndpoint? _endpoint;
    private string? _statusDetail;
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _gate = new();
    private EngineStatus _status = EngineStatus.Stopped;

    public EngineProduct Product { get; }

    public string ProductName => EngineProducts.DisplayName(Product);

    public DockerEndpoint? Endpoint => _endpoint;

    public event EventHandler<EngineStatus>? StatusChanged;

    public bool CanStart => EngineProducts.StartCommand(Product, _endpoint?.Uri) is not null;

    public bool CanStop => EngineProducts.StopCommand(Product, _endpoint?.Uri) is not null;

    public ExternalEngineHost(DockerEndpoint? endpoint)
    {
        _endpoint = endpoint;
        Product = EngineProducts.Identify(endpoint?.Uri);
        if (endpoint is null)
        {
            // Set before any handler can subscribe, so no event fires and readers see it only
            // through Status. No probe loop runs without an endpoint.
            SetStatus(EngineStatus.NotInstalled, "no Docker engine found — choose BoxCar's engine in Settings");
            return;
        }
        // The loop runs on the thread pool and its task is not awaited; only cancelling _cts in
        // Dispose ends it.
        _ = Task.Run(() => ProbeLoopAsync(_cts.Token));
    }

    public EngineStatus Status
    {
        get
        {
            lock (_gate)
            {
                return _status;
            }
        }
    }

    public string? StatusDetail
    {
        get
        {
            lock (_gate)
            {
                return _statusDetail;
            }
        }
    }

    private void SetStatus(EngineStatus status, string? detail = null)
    {
        lock (_gate)
        {
            // Exact repeats are dropped, but a new detail with the same status still raises
            // StatusChanged with that status.
            if (_status == status && _statusDetail == detail)
            {
                return;
            }
            _status = status;
            _statusDetail = detail;
        }
        // Raised after the lock is released, so handlers never run while _gate is held.
        StatusChanged?.Invoke(this, status);
    }

    private bool Answers() =>
        _endpoint is not null && EndpointProbe.Answers(_endpoint.Uri);

    private async Task ProbeLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (Answers())
            {
                SetStatus(EngineStatus.Running, $"{ProductName} via {_endpoint!.Uri}");
            }
            else if (Status != EngineStatus.Starting)
            {
                // While StartAsync has set Starting, a silent endpoint leaves that status alone so
                // the wait is not reported as Stopped. Degraded and Error are overwritten here on
                // the next tick.
                SetStatus(EngineStatus.Stopped, ProductName + " is not running");
            }
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_endpoint is null)
        {
            return;
        }
        // An engine that already answers gets no command, and the status is left for the probe
        // loop to set.
        if (Answers())
        {
            return;
        }
        var command = EngineProducts.StartCommand(Product, _endpoint.Uri);
        if (command is null)
        {
            SetStatus(EngineStatus.Stopped, ProductName + " is not running — start it outside BoxCar");
            return;
        }
        SetStatus(EngineStatus.Starting, "starting " + ProductName);
        if (!await RunAsync(command, ct).ConfigureAwait(false))
        {
            SetStatus(EngineStatus.Error, "could not start " + ProductName);
            return;
        }
        // The wait starts after the command returns and lasts at least 60 s, polling every 500 ms.
        // A 30 s command timeout waits 60 s; a 120 s timeout waits 120 s.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Max(60, command.TimeoutSeconds));
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (Answers())
            {
                SetStatus(EngineStatus.Running, $"{ProductName} via {_endpoint.Uri}");
                return;
            }
            // A cancelled token throws here; the status goes back to Stopped so the probe loop
            // reports the engine again.
            try { await Task.Delay(500, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { SetStatus(EngineStatus.Stopped, ProductName + " is not running"); throw; }
        }
        // Degraded is not final: the next probe tick replaces it with Running or Stopped.
        SetStatus(EngineStatus.Degraded, ProductName + " did not come up in time");
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        var command = EngineProducts.StopCommand(Product, _endpoint?.Uri);
        if (command is null)
        {
            // With no stop command the status stays as it is and only the detail changes.
            SetStatus(Status, "BoxCar cannot stop " + ProductName + " — stop it from its own UI");
            return;
        }
        var stopped = await RunAsync(command, ct).ConfigureAwait(false);
        // After a successful stop, the probe loop sets Running again on its next tick if the
        // endpoint still answers.
        SetStatus(
            stopped ? EngineStatus.Stopped : EngineStatus.Error,
            stopped ? null : "could not stop " + ProductName + " (stop it from its own UI)");
    }

    private static async Task<bool> RunAsync(EngineCommand command, CancellationToken ct)
    {
        var tool = ResolveTool(command.FileName);
        // A detached command counts as done once its process starts. The Process object is
        // disposed without waiting for exit, and any exception while starting yields false.
        if (command.Detached)
        {
            try
            {
                var startInfo = new ProcessStartInfo(tool)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                foreach (var argument in command.Arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }
                using var process = Process.Start(startInfo);
                return process is not null;
            }
            catch
            {
                return false;
            }
        }
        // Other commands are awaited through CommandRunner with the command's own timeout, and
        // their Success is returned.
        var result = await CommandRunner.RunAsync(
            tool,
            command.Arguments,
            TimeSpan.FromSeconds(command.TimeoutSeconds),
            null,
            ct).ConfigureAwait(false);
        return result.Success;
    }

    /// <summary>Finds an engine CLI that is not on PATH in the places the common engine products install it.</summary>
    internal static string ResolveTool(string fileName)
    {
        // Rooted paths and names found on PATH are used as given.
        if (Path.IsPathRooted(fileName) || CommandRunner.IsOnPath(fileName))
        {
            return fileName;
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] directories = OperatingSystem.IsWindows()
            ?
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Docker", "Docker", "resources", "bin"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Rancher Desktop", "resources", "resources", "win32", "bin"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RedHat", "Podman")
            ]
            :
            [
                "/opt/homebrew/bin",
                "/usr/local/bin",
                Path.Combine(home, ".orbstack", "bin"),
                Path.Combine(home, ".rd", "bin"),
                "/Applications/OrbStack.app/Contents/MacOS/bin"
            ];
        // On Windows, ".exe" is appended unless present, so "docker" is looked for as
        // "docker.exe".
        var executable = OperatingSystem.IsWindows() && !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? fileName + ".exe"
            : fileName;
        // Directories are tried in list order and the first existing file wins. If none exists,
        // the bare name is returned unchanged.
        foreach (var directory in directories)
        {
            var candidate = Path.Combine(directory, executable);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return fileName;
    }

    public void Dispose()
    {
        // Cancelling makes the probe loop's pending delay throw, so the loop exits.
        _cts.Cancel();
        _cts.Dispose();
    }
}
