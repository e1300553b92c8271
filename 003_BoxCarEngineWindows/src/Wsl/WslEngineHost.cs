using System.Text;
using System.Text.RegularExpressions;
using BoxCar.Core;
using BoxCar.Core.Models;
using BoxCar.Engine.Windows.HyperV;
using BoxCar.Engine.Windows.Relay;

namespace BoxCar.Engine.Windows.Wsl;

/// <summary>
/// Windows engine host: the engine runs in BoxCar's own WSL 2 distro, imported from the shipped
/// rootfs.tar.gz into the layout's VmDir. Docker clients reach it on the layout's named pipe,
/// which <see cref="PipeRelayServer"/> relays over hvsock when that is registered and answers,
/// else over the guest's --stdio-mux mode in one long-lived wsl.exe.
/// </summary>
public sealed partial class WslEngineHost(string? rootfsTarball = null, EngineLayout? layout = null,
    Func<UserSettings>? settings = null, string? distroName = null) : IOwnedEngineHost
{
    public const string DefaultDistro = "boxcar-engine";

    private readonly EngineLayout _layout = layout ?? EngineLayout.User;
    private readonly Func<UserSettings> _settings = settings ?? (() => new UserSettings());
    private readonly string _rootfs = rootfsTarball ?? Path.Combine(AppContext.BaseDirectory, "rootfs.tar.gz");
    private readonly string _distro = distroName ?? DefaultDistro;

    private readonly Lock _gate = new();
    private EngineStatus _status = EngineStatus.Stopped;
    private string? _statusDetail;
    private EngineResources? _active;
    private string? _resourceNote;
    private PipeRelayServer? _server;
    private StdioMuxTransport? _mux;
    private HvSockTransport? _hvsock;
    private volatile bool _intentionalStop;

    public EngineStatus Status { get { lock (_gate) return _status; } }

    public string? StatusDetail { get { lock (_gate) return _statusDetail; } }

    public event EventHandler<EngineStatus>? StatusChanged;

    public EngineResources ActiveResources { get { lock (_gate) return _active!; } }

    public string ResourceNote { get { lock (_gate) return _resourceNote!; } }

    /// <summary>The user's settings within this machine's capacity.</summary>
    public EngineResources Resolve(UserSettings settings) => EngineResources.Resolve(settings, HostCapacity.Current);

    /// <summary>The Store runtime that can resize a distro's disk (<c>wsl --manage --resize</c>).</summary>
    private static readonly Version ResizeRuntime = new(2, 5);

    private string PipeName => EndpointProbe.PipeName(_layout.DockerHost);

    /// <summary>The disk size last applied, in GB; absent until the user first sets one.</summary>
    private string DiskSizeFile => Path.Combine(_layout.VmDir, "disk-gb");

    private static string WslConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wslconfig");

    private void SetStatus(EngineStatus status, string? detail = null)
    {
        lock (_gate)
        {
            if (_status == status && _statusDetail == detail) return;
            _status = status;
            _statusDetail = detail;
        }
        // Raised outside the lock, so handlers can read Status.
        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Imports the distro on first run, applies the resources, starts the guest and the pipe,
    /// and waits up to 90 s for Docker to answer.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("WslEngineHost is Windows-only");
        _intentionalStop = false;
        SetStatus(EngineStatus.Starting, "checking WSL");
        _layout.EnsureCreated();

        var wsl = await WslCli.ProbeCapabilitiesAsync(ct).ConfigureAwait(false);
        if (!wsl.Usable)
        {
            SetStatus(EngineStatus.NotInstalled, "WSL 2 is not usable: " + (wsl.Diagnostic ?? wsl.Fault.ToString()));
            return;
        }

        var resources = Resolve(_settings());
        var notes = new List<string>();
        if (ApplyWslConfig(resources))
            notes.Add("CPU and memory apply when the WSL VM next starts.");

        if (!await WslCli.IsRegisteredAsync(_distro, ct).ConfigureAwait(false))
        {
            if (!File.Exists(_rootfs))
            {
                SetStatus(EngineStatus.NotInstalled, $"engine image missing ({_rootfs}) — reinstall BoxCar");
                return;
            }
            SetStatus(EngineStatus.Starting, "importing the engine distro (first run)");
            var import = await WslCli.ImportAsync(_distro, _layout.VmDir, _rootfs, ct).ConfigureAwait(false);
            if (!import.Success)
                throw new IOException($"wsl --import {_distro} failed: {import.Output.Trim()}");
        }
        if (await GrowDiskAsync(resources, wsl, ct).ConfigureAwait(false) is { } diskNote)
            notes.Add(diskNote);

        SetStatus(EngineStatus.Starting, "starting the engine distro");
        var mux = EnsureMux();
        lock (_gate)
        {
            // A restart keeps the pipe that is already serving.
            if (_server is null)
            {
                _server = new PipeRelayServer(CurrentTransport, PipeName,
                    _layout.IsSystem ? WindowsEngineService.Group : null);
                _server.ConnectionFailed += (_, ex) => EngineLog("connection failed: " + ex.Message);
                _server.Start();
            }
            _active = resources;
            _resourceNote = string.Join(" ", notes);
        }

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(90);
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (await ProbeAsync(mux, ct).ConfigureAwait(false))
            {
                await TryUseHvSockAsync(ct).ConfigureAwait(false);
                string transport;
                lock (_gate) transport = _hvsock?.Name ?? mux.Name;
                SetStatus(EngineStatus.Running, $"WSL distro '{_distro}' via {_layout.DockerHost} ({transport})");
                return;
            }
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
        SetStatus(EngineStatus.Degraded, "engine did not answer within 90 s");
    }

    /// <summary>
    /// The transport the pipe dials for each connection: hvsock when it was found working,
    /// else the stdio mux, restarted here when its wsl.exe has gone — so a client wakes an
    /// engine that went idle.
    /// </summary>
    private IRelayTransport CurrentTransport()
    {
        lock (_gate)
        {
            if (_hvsock is not null) return _hvsock;
            if (_mux is { IsRunning: true }) return _mux;
        }
        var mux = EnsureMux();
        if (!_intentionalStop) SetStatus(EngineStatus.Running, $"WSL distro '{_distro}' woken by a connection");
        return mux;
    }

    private StdioMuxTransport EnsureMux()
    {
        lock (_gate)
        {
            if (_mux is { IsRunning: true }) return _mux;
            _mux?.Dispose();
            var mux = new StdioMuxTransport(_distro);
            mux.Exited += (_, _) => OnMuxExited(mux);
            mux.Start();
            _mux = mux;
            return mux;
        }
    }

    /// <summary>
    /// The guest's wsl.exe ended without being asked: WSL shut the VM down, or the user did.
    /// The pipe stays up and the next connection restarts the guest, so the engine is Idle.
    /// </summary>
    private void OnMuxExited(StdioMuxTransport mux)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(mux, _mux)) return;
            // A VM restart gives the VM a new id, so the hvsock endpoint is stale too.
            _hvsock = null;
        }
        if (!_intentionalStop)
            SetStatus(EngineStatus.Idle, $"WSL distro '{_distro}' stopped — the next Docker call starts it again");
    }

    /// <summary>Switches to hvsock when it is registered, the VM's id is known and Docker answers on it.</summary>
    private async Task TryUseHvSockAsync(CancellationToken ct)
    {
        if (!HvSockRegistry.IsServiceRegistered() || HcsInterop.TryGetWslVmId() is not { } vmId) return;
        var hvsock = new HvSockTransport(vmId, HvSockRegistry.ServiceId);
        if (await ProbeAsync(hvsock, ct).ConfigureAwait(false))
            lock (_gate) _hvsock = hvsock;
    }

    /// <summary>GET /_ping through <paramref name="transport"/>; true on a 200.</summary>
    private static async Task<bool> ProbeAsync(IRelayTransport transport, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await using var stream = await transport.ConnectAsync(timeout.Token).ConfigureAwait(false);
            await stream.WriteAsync("GET /_ping HTTP/1.1\r\nHost: docker\r\nConnection: close\r\n\r\n"u8.ToArray(), timeout.Token)
                .ConfigureAwait(false);
            var buffer = new byte[256];
            var read = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
            return read > 0 && Encoding.ASCII.GetString(buffer, 0, read).Contains(" 200 ");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes CPU and memory into this account's .wslconfig, which every WSL 2 distro shares.
    /// True when the file changed.
    /// </summary>
    private static bool ApplyWslConfig(EngineResources resources)
    {
        try
        {
            var existing = File.Exists(WslConfigPath) ? File.ReadAllText(WslConfigPath) : "";
            var updated = WithResources(existing, resources.Cpus, resources.MemoryMb);
            if (updated == existing) return false;
            File.WriteAllText(WslConfigPath, updated);
            return true;
        }
        catch
        {
            // An unwritable .wslconfig leaves WSL's own defaults; the engine still runs.
            return false;
        }
    }

    /// <summary>
    /// Pure: <paramref name="config"/> with processors and memory set in its [wsl2] section,
    /// which is added when missing. Every other line stays as it was.
    /// </summary>
    internal static string WithResources(string config, int cpus, int memoryMb)
    {
        List<string> lines = config.Length == 0 ? [] : config.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        var section = lines.FindIndex(l => l.Trim().Equals("[wsl2]", StringComparison.OrdinalIgnoreCase));
        if (section < 0)
        {
            lines.Add("[wsl2]");
            section = lines.Count - 1;
        }
        var end = lines.FindIndex(section + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        foreach (var (key, value) in new[] { ("processors", cpus.ToString()), ("memory", memoryMb + "MB") })
        {
            var at = lines.FindIndex(section + 1, end - section - 1, l => KeyPattern().Match(l) is { Success: true } m
                && m.Groups[1].Value.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (at >= 0)
            {
                lines[at] = key + "=" + value;
            }
            else
            {
                lines.Insert(end, key + "=" + value);
                end++;
            }
        }
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    [GeneratedRegex(@"^\s*([A-Za-z0-9_.]+)\s*=")]
    private static partial Regex KeyPattern();

    /// <summary>
    /// Grows the distro's disk when the user raised the size since it was last applied. Only
    /// grows, and only on a runtime that can; otherwise says why in the resource note.
    /// </summary>
    private async Task<string?> GrowDiskAsync(EngineResources resources, WslCapabilities wsl, CancellationToken ct)
    {
        var applied = File.Exists(DiskSizeFile) && int.TryParse(File.ReadAllText(DiskSizeFile).Trim(), out var gb) ? gb : 0;
        // The first start records the size without resizing: WSL's own default is larger.
        if (applied == 0)
        {
            await File.WriteAllTextAsync(DiskSizeFile, resources.DiskGb.ToString(), ct).ConfigureAwait(false);
            return null;
        }
        if (resources.DiskGb <= applied) return null;
        if (!Version.TryParse(wsl.RuntimeVersion, out var runtime) || runtime < ResizeRuntime)
            return "Growing the disk needs WSL 2.5 or newer (wsl --update).";

        SetStatus(EngineStatus.Starting, $"growing engine disk to {resources.DiskGb} GB");
        await WslCli.TerminateAsync(_distro, ct).ConfigureAwait(false);
        var resize = await WslCli.ResizeAsync(_distro, resources.DiskGb, ct).ConfigureAwait(false);
        if (!resize.Success) return "The disk could not be grown: " + resize.Output.Trim();
        await File.WriteAllTextAsync(DiskSizeFile, resources.DiskGb.ToString(), ct).ConfigureAwait(false);
        return $"Disk grown to {resources.DiskGb} GB.";
    }

    /// <summary>Closes the pipe, ends the guest and shuts the distro down.</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        _intentionalStop = true;
        ReleaseTransports();
        if (OperatingSystem.IsWindows())
            await WslCli.TerminateAsync(_distro, ct).ConfigureAwait(false);
        lock (_gate)
        {
            _active = null;
            _resourceNote = null;
        }
        SetStatus(EngineStatus.Stopped);
    }

    public async Task RestartAsync(CancellationToken ct = default)
    {
        await StopAsync(ct).ConfigureAwait(false);
        await StartAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Stops the engine and unregisters the distro, which deletes its disk.</summary>
    public async Task ResetAsync(CancellationToken ct = default)
    {
        await StopAsync(ct).ConfigureAwait(false);
        var unregister = await WslCli.UnregisterAsync(_distro, ct).ConfigureAwait(false);
        if (!unregister.Success)
            throw new IOException($"wsl --unregister {_distro} failed: {unregister.Output.Trim()}");
        File.Delete(DiskSizeFile);
    }

    private void ReleaseTransports()
    {
        PipeRelayServer? server;
        StdioMuxTransport? mux;
        lock (_gate)
        {
            server = _server;
            mux = _mux;
            _server = null;
            _mux = null;
            _hvsock = null;
        }
        server?.Dispose();
        mux?.Dispose();
    }

    private void EngineLog(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(_layout.LogsDir, "engine.log"),
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch { /* diagnostics never affect the host */ }
    }

    /// <summary>Releases the pipe and the guest's wsl.exe; the distro stops on WSL's idle timeout.</summary>
    public void Dispose()
    {
        _intentionalStop = true;
        ReleaseTransports();
    }
}
