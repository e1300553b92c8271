using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using BoxCar.Core;
using BoxCar.Core.Legacy;
using BoxCar.Core.Models;

namespace BoxCar.Engine.Mac.Vm;

/// <summary>
/// macOS engine host: boots the Linux engine VM with vfkit
/// (Virtualization.framework), networked through gvproxy. Docker is reached
/// through the relay, which bridges the layout's docker socket to vfkit's
/// framed vsock socket.
/// </summary>
public sealed class VfkitEngineHost(EngineLayout? layout = null,
    Func<UserSettings>? settings = null) : IOwnedEngineHost
{
    private readonly EngineLayout _layout = layout ?? EngineLayout.User;

    // Held by the app: the app reads and writes this same settings file, so a
    // read per use tracks the user's slider instead of pinning launch values.
    private readonly Func<UserSettings> _settings = settings ?? (() => new UserSettings());

    private readonly Lock _gate = new();
    private EngineResources? _active;
    private string? _resourceNote;
    private Process? _vfkit;
    private Process? _gvproxy;
    private Process? _relay;
    private EngineStatus _status = EngineStatus.Stopped;
    private string? _statusDetail;
    private volatile bool _intentionalStop;
    private volatile bool _disposed;
    private Task? _watchdog;
    private readonly RestartBudget _restartBudget = new(3, null);

    private const int VsockPort = 62373;

    // Vsock port for vfkit's guest time sync.
    private const int TimesyncVsockPort = 1235;

    public EngineResources ActiveResources
    {
        get { lock (_gate) return _active; }
    }

    public string? ResourceNote
    {
        get { lock (_gate) return _resourceNote; }
    }

    /// <summary>Resolves settings + host capacity into concrete resources.</summary>
    public EngineResources Resolve(UserSettings settings)
    {
        // The resolved disk size is raised to the current data.img size, so a lower setting never
        // asks for a shrink; the grow step in StartAsync only ever extends the file.
        var resources = EngineResources.Resolve(settings, HostCapacity.Current, 64);
        // Disk only ever grows.
        return resources with { DiskGb = Math.Max(resources.DiskGb, ExistingDataDiskGb()) };
    }

    private EngineResources PendingResources => Resolve(_settings());

    private int ExistingDataDiskGb()
    {
        try
        {
            var info = new FileInfo(DataDiskPath);
            // Rounds up to whole GiB, so a data.img of 10.5 GiB reports 11. A missing file or any
            // I/O error reports 0, which leaves the resolved size unchanged.
            return info.Exists ? (int)Math.Ceiling(info.Length / (1024.0 * 1024 * 1024)) : 0;
        }
        catch
        {
            return 0;
        }
    }

    private void SetResources(EngineResources? active, string? note)
    {
        lock (_gate)
        {
            _active = active;
            _resourceNote = note;
        }
    }
    // The guest network address published by gvproxy (see gvproxy.go
    // vfkitSocket flow: 192.168.127.1 gateway, 192.168.127.2 guest).
    public const string GuestIp = "192.168.127.2";
    // Fixed guest MAC: vfkit otherwise assigns a random MAC per launch.
    private const string GuestMac = "5a:94:ef:e4:0c:ee";

    // The vm directory with read fallbacks. Read-only assets may live in
    // Contents/Resources/vm while disk.img/data.img are user/system state.
    private static string ResolveAsset(string vmDir, string name) => new[]
    {
        Path.Combine(vmDir, name),
        Path.Combine(AppContext.BaseDirectory, name),
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "vm", name))
    }.FirstOrDefault(File.Exists);

    /// <summary>
    /// Asset returns null when none of the candidate locations holds the file. Callers either check
    /// AssetsPresentIn first or test for null.
    /// </summary>
    private string Asset(string name) => ResolveAsset(_layout.VmDir, name);
    private string VfkitPath => Asset("vfkit");
    private string GvproxyPath => Asset("gvproxy");
    private string KernelPath => Asset("Image");
    private string InitrdPath => Asset("initramfs-virt");
    private string DiskTemplateRawPath => Asset("disk.img.dist");
    private string DiskTemplateGzPath => Asset("disk.img.dist.gz");
    /// <summary>
    /// disk.img is always read and written in the layout's VmDir, never in a bundle fallback,
    /// because it is created and deleted here.
    /// </summary>
    private string DiskPath => Path.Combine(_layout.VmDir, "disk.img");

    // The guest image lives in the user's writable application-support dir,
    // not next to the (possibly read-only) app bundle.
    private string DataDiskPath => Path.Combine(_layout.VmDir, "data.img");
    private string RestSocketPath => Path.Combine(_layout.SocketDir, "vfkit-rest.sock");
    private string NetSocketPath => Path.Combine(_layout.SocketDir, "gvproxy-net.sock");
    private string ConsoleLogPath => Path.Combine(_layout.LogsDir, "vm-console.log");
    private string VfkitPidFile => Path.Combine(_layout.SocketDir, "vfkit.pid");
    private string GvproxyPidFile => Path.Combine(_layout.SocketDir, "gvproxy.pid");
    private string RelayPidFile => Path.Combine(_layout.SocketDir, "relay.pid");
    private string FramedVsockSocketPath => Path.Combine(_layout.SocketDir, "vsock-framed.sock");
    private string DockerSocketPath => _layout.DockerSocketPath;

    // The relay is a sibling executable shipped in the bundle, so installed
    // builds find it relative to the app directory.
    private static string RelayBinaryPath =>
        Path.Combine(AppContext.BaseDirectory, "BoxCar.Relay");

    public string GvproxyApiSocketPath => Path.Combine(_layout.SocketDir, "gvproxy-api.sock");

    /// <summary>
    /// An explicit VM=1 still needs a supported host and assets, VM=0 forces the host off, and any
    /// other value defers to the bundled setting.
    /// </summary>
    public static bool IsEnabled(bool useBundledSetting) => LegacyEnv.Get("VM") switch
    {
        "1" => IsAvailable(),
        "0" => false,
        _ => useBundledSetting && IsAvailable()
    };

    /// <summary>Host arch/OS plus vm assets present in the user layout.</summary>
    public static bool IsAvailable() => IsHostSupported && AreAssetsPresent;

    /// <summary>Host + assets present in *this* host's own layout.</summary>
    private bool IsAvailableHere() => IsHostSupported && AssetsPresentIn(_layout.VmDir);

    public static bool IsHostSupported =>
        OperatingSystem.IsMacOSVersionAtLeast(13, 0) &&
        RuntimeInformation.OSArchitecture == Architecture.Arm64;

    public static bool AreAssetsPresent => AssetsPresentIn(EngineLayout.User.VmDir);

    public static bool IsRosettaInstalled => File.Exists(RosettaPath);

    private static bool AssetsPresentIn(string vmDir)
    {
        // All runtime assets plus a disk template, raw or gzipped.
        return ResolveAsset(vmDir, "vfkit") is not null &&
               ResolveAsset(vmDir, "gvproxy") is not null &&
               ResolveAsset(vmDir, "Image") is not null &&
               ResolveAsset(vmDir, "initramfs-virt") is not null &&
               (ResolveAsset(vmDir, "disk.img.dist") is not null ||
                ResolveAsset(vmDir, "disk.img.dist.gz") is not null);
    }

    public EngineStatus Status { get { lock (_gate) return _status; } }

    public string? StatusDetail { get { lock (_gate) return _statusDetail; } }

    public event EventHandler<EngineStatus>? StatusChanged;

    private void SetStatus(EngineStatus status, string? detail = null)
    {
        lock (_gate)
        {
            // An identical status and detail raises no event. The event fires outside the lock, so
            // handlers can read Status without deadlocking.
            if (_status == status && _statusDetail == detail) return;
            _status = status;
            _statusDetail = detail;
        }

        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Boots the vfkit VM and waits until Docker answers, creating the engine
    /// disk from the shipped template on first run.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("VfkitEngineHost is macOS-only");
        // A fresh start clears any earlier intentional stop.
        _intentionalStop = false;
        SetStatus(EngineStatus.Starting, "checking VM assets");
        _layout.EnsureCreated();
        if (!IsAvailableHere())
        {
            SetStatus(EngineStatus.NotInstalled, "VM assets missing — reinstall BoxCar, or for dev: guest/build-vm.sh --install + scripts/fetch-vfkit.sh + scripts/fetch-gvproxy.sh");
            return;
        }

        // Reattach to a guest an earlier host process left running before
        // touching any disk it owns.
        if (await TryAdoptRunningEngineAsync(ct))
            return;

        // Recreate disk.img when the shipped template's version changed; the
        // user's data.img is never touched here.
        var templateVersionPath = Asset("version");
        var templateVersion = templateVersionPath is not null
            ? (await File.ReadAllTextAsync(templateVersionPath, ct)).Trim()
            : null;
        var diskVersionFile = Path.Combine(_layout.VmDir, "disk.version");
        var diskStampVersion = File.Exists(diskVersionFile)
            ? (await File.ReadAllTextAsync(diskVersionFile, ct)).Trim()
            : null;
        // disk.img is replaced only when both version stamps are known and differ. A disk with no
        // stamp is kept, and the write below then stamps it with the template version.
        if (File.Exists(DiskPath) && templateVersion is not null && diskStampVersion is not null &&
            diskStampVersion != templateVersion)
        {
            SetStatus(EngineStatus.Starting, $"updating engine image {diskStampVersion} → {templateVersion}");
            File.Delete(DiskPath);
        }
        if (!File.Exists(DiskPath))
        {
            SetStatus(EngineStatus.Starting, "creating engine disk (first run)");
            // Materialise disk.img from the shipped template.
            Directory.CreateDirectory(_layout.VmDir);
            await MaterializeDiskAsync(ct);
        }
        if (templateVersion is not null)
            await File.WriteAllTextAsync(diskVersionFile, templateVersion, ct);

        // Grow-only resize when the user raised DiskGb since last boot. Never
        // shrinks.
        // A live guest guard: growing under a running guest would leave its
        // mounted filesystem unable to claim the new space.
        var resources = PendingResources;
        string? resourceNote = null;
        bool allAlive;
        // This liveness snapshot decides two things: whether data.img may be grown, and whether
        // the children are respawned. When all three are alive, new cpu and memory values are not
        // applied.
        lock (_gate)
        {
            allAlive = _vfkit is { HasExited: false }
                       && _gvproxy is { HasExited: false }
                       && _relay is { HasExited: false };
        }
        if (!File.Exists(DataDiskPath))
        {
            Directory.CreateDirectory(_layout.VmDir);
            // Sparse: only the length is set, no blocks are written up front.
            await using var raw = new FileStream(
                DataDiskPath, FileMode.CreateNew, FileAccess.Write);
            // CreateNew throws if data.img appeared since the Exists check, rather than truncating
            // someone else's file.
            raw.SetLength(resources.DiskBytes);
        }
        else if (!allAlive && new FileInfo(DataDiskPath).Length < resources.DiskBytes)
        {
            SetStatus(EngineStatus.Starting, $"growing engine disk to {resources.DiskGb} GB");
            await using var raw = new FileStream(
                DataDiskPath, FileMode.Open, FileAccess.Write);
            raw.SetLength(resources.DiskBytes);
            resourceNote = $"Disk grown to {resources.DiskGb} GB.";
        }
        // cpu/memory apply on the next cold boot; a still-running VM keeps
        // its sizing.
        SetStatus(EngineStatus.Starting, "booting engine VM");
        // A new child set is spawned only when at least one child is missing or has exited. Any
        // survivors are killed first, so the three always start together.
        if (!allAlive)
        {
            // gvproxy must be listening on the net socket before vfkit
            // connects to it.
            ReapOrphans();
            // ReapOrphans clears processes recorded in PID files by an earlier host process, and
            // KillProcesses clears the ones this instance holds.
            KillProcesses();
            var gvproxy = SpawnGvproxy();
            // This wait returns silently when it times out, so vfkit is spawned anyway and a
            // missing net socket shows up later as a failed probe.
            await WaitForSocketAsync(NetSocketPath, TimeSpan.FromSeconds(5), ct);
            var vfkit = SpawnVfkit(resources);
            var relay = SpawnRelay();
            lock (_gate)
            {
                _gvproxy = gvproxy;
                _vfkit = vfkit;
                _relay = relay;
            }
            SetResources(resources, resourceNote);
        }

        // The poll interval is 250 ms and the limit is 90 s. A cancelled token usually surfaces as
        // OperationCanceledException from the delay rather than as Degraded.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(90);
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (await ProbeAsync(ct))
            {
                OnRunning("vfkit VM via " + DockerSocketPath);
                return;
            }
            await Task.Delay(250, ct);
        }
        SetStatus(EngineStatus.Degraded, "engine did not answer within 90 s (see " + ConsoleLogPath + ")");
    }

    // Consecutive ~5 s probe failures before the watchdog counts the data
    // socket as lost.
    private const int WatchdogFailureThreshold = 3;

    /// <summary>
    /// Marks an engine the host now owns as running — after a cold boot or
    /// an adoption alike.
    /// </summary>
    private void OnRunning(string detail)
    {
        SetStatus(EngineStatus.Running, detail);
        // Each healthy run resets the restart budget, so only restarts that never reach Running
        // use it up.
        _restartBudget.Reset(); // healthy boots earn the budget back
        if (!_layout.IsSystem)
        {
            DockerCliContext.Ensure(DockerSocketPath);
            CliToolInstaller.Ensure();
            DockerCliContext.AdoptIfUnset();
        }
        StartWatchdog();
    }

    /// <summary>
    /// Starts the health watchdog once: a guest that keeps failing its health
    /// checks is stopped and relaunched through the ordinary full start.
    /// </summary>
    private void StartWatchdog()
    {
        lock (_gate)
        {
            // ??= starts the watchdog only once per instance. It is never cleared, so later
            // restarts reuse the same loop.
            _watchdog ??= Task.Run(WatchHealthAsync);
        }
    }

    private async Task WatchHealthAsync()
    {
        var failures = 0;
        while (!_disposed)
        {
            // With 5 s between probes and a threshold of 3, a dead socket triggers a restart after
            // roughly 15 s plus probe time.
            await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            var status = Status;
            // The failure count resets while the engine is stopping, starting or stopped, so a
            // slow boot is not counted against it.
            if (_intentionalStop || status is not (EngineStatus.Running or EngineStatus.Degraded))
            {
                failures = 0;
                continue;
            }

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (await ProbeAsync(timeout.Token).ConfigureAwait(false))
            {
                failures = 0;
                // A probe that succeeds again after Degraded promotes the engine back to Running
                // and resets the budget.
                if (Status == EngineStatus.Degraded)
                    OnRunning("vfkit VM via " + DockerSocketPath);
                continue;
            }

            // A slow probe is not a lost socket: only repeated failures count.
            if (++failures < WatchdogFailureThreshold) continue;

            failures = 0;
            // This is checked again because StopAsync or Dispose may have run during the probes.
            if (_intentionalStop || _disposed) continue;
            if (!_restartBudget.TryBegin())
            {
                SetStatus(EngineStatus.Degraded, "engine keeps failing health checks");
                continue;
            }

            SetStatus(EngineStatus.Starting, "engine stopped answering — restarting");
            try
            {
                // The held children are killed and cleared first, so StartAsync sees them as not
                // alive and respawns all three.
                KillProcesses();
                // No token is passed: a watchdog restart runs to completion or to its own 90 s
                // limit.
                await StartAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SetStatus(EngineStatus.Error, ex.Message);
            }
        }
    }

    /// <summary>Copies the image template to disk.img — decompressed from the gzip fallback if that is what shipped.</summary>
    private async Task MaterializeDiskAsync(CancellationToken ct)
    {
        if (DiskTemplateRawPath is { } rawTemplate)
        {
            // CoW clone: cp -c uses clonefile(2) on APFS, so the copy is
            // instant and shares blocks. Fall back to a plain copy if cp
            // fails.
            var cp = new ProcessStartInfo("/bin/cp") { UseShellExecute = false };
            cp.ArgumentList.Add("-c");
            cp.ArgumentList.Add(rawTemplate);
            cp.ArgumentList.Add(DiskPath);
            using (var process = Process.Start(cp))
            {
                if (process is not null)
                {
                    await process.WaitForExitAsync(ct);
                    // A nonzero exit or a failed Process.Start falls through to the plain copy.
                    if (process.ExitCode == 0) return;
                }
            }
            // cp -c failed (non-APFS dest): fall through to a straight copy.
            File.Copy(rawTemplate, DiskPath, overwrite: true);
            return;
        }

        // The disk is decompressed to a .tmp file and moved into place only when done, so an
        // interrupted run never leaves a disk.img that the File.Exists check would accept.
        var tmp = DiskPath + ".tmp";
        await using (var input = new GZipStream(File.OpenRead(DiskTemplateGzPath), CompressionMode.Decompress))
        await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        {
            var buffer = new byte[1024 * 1024];
            long position = 0;
            while (true)
            {
                // ReadBlockAsync fills the buffer completely, so every block is a full 1 MiB at a
                // fixed offset. GZipStream often returns short reads, which would break the
                // zero-block test.
                var read = await ReadBlockAsync(input, buffer, ct);
                if (read == 0) break;
                // Skip all-zero blocks so they stay holes in the sparse
                // output; only blocks that carry data are written.
                if (buffer.AsSpan(0, read).IndexOfAnyExcept((byte)0) >= 0)
                {
                    // The explicit seek jumps over skipped zero blocks and leaves them unwritten.
                    output.Seek(position, SeekOrigin.Begin);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                position += read;
            }
            // SetLength keeps trailing zero blocks in the file size even though they were never
            // written.
            output.SetLength(position);
        }
        File.Move(tmp, DiskPath, overwrite: true);
    }

    /// <summary>Fills the buffer from the stream; short only at end of stream.</summary>
    private static async Task<int> ReadBlockAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), ct);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    // gvproxy bridges the guest's eth0 NIC onto the host net stack. It listens
    // on a unixgram socket vfkit connects to and exposes 192.168.127.0/24 with
    // a DHCP server and unprivileged NAT out.
    private Process SpawnGvproxy()
    {
        PrepareSocketDir();
        // Stale socket files from an earlier run are removed so gvproxy can bind fresh listeners.
        // File.Delete does not throw when the file is absent.
        File.Delete(NetSocketPath);
        File.Delete(GvproxyApiSocketPath);
        var startInfo = new ProcessStartInfo(GvproxyPath) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, ArgumentList = { "-listen-vfkit", "unixgram://" + NetSocketPath, "-listen", "unix://" + GvproxyApiSocketPath, "-mtu", "1500", "-ssh-port", "-1" } };
        RotateLog("gvproxy.log");
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // The Exited handler is attached before Start so an immediate crash is still seen.
        process.Exited += (sender, _) => OnCanaryDied((Process)sender!);
        process.Start();
        // The PID files feed ReapOrphans and adoption by later host processes. A failed write only
        // disables those two paths.
        TryWritePid(GvproxyPidFile, process.Id);
        PumpAsync(process.StandardOutput, "gvproxy.log");
        PumpAsync(process.StandardError, "gvproxy.log");
        return process;
    }

    /// <summary>
    /// Create the private host-service directory and give a system-mode docker
    /// group read/traverse access without making the socket itself group-owned.
    /// </summary>
    private void PrepareSocketDir()
    {
        Directory.CreateDirectory(_layout.SocketDir);
        if (!OperatingSystem.IsMacOS()) return;
        if (!_layout.IsSystem)
        {
            // User layout: the directory is 0700, so only the owning user can reach the sockets.
            File.SetUnixFileMode(_layout.SocketDir,
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            return;
        }

        // System layout: the directory is 0750, so members of the boxcar group can traverse it to
        // the docker socket.
        File.SetUnixFileMode(_layout.SocketDir,
            UnixFileMode.GroupExecute | UnixFileMode.GroupRead |
            UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        if (!UnixOwnership.TrySetGroup(_layout.SocketDir, "boxcar"))
            EngineLog("group 'boxcar' not found — only root can reach " + DockerSocketPath);
    }

    private static async Task WaitForSocketAsync(string path, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!File.Exists(path) && DateTime.UtcNow < deadline)
            await Task.Delay(50, ct);
    }

    /// <summary>
    /// Startup reaper for the host's own PID records: kills only a recorded
    /// PID whose process name still matches, then drops the record.
    /// </summary>
    private void ReapOrphans()
    {
        foreach (var (pidFile, name) in new[]
                     { (VfkitPidFile, "vfkit"), (GvproxyPidFile, "gvproxy"), (RelayPidFile, "BoxCar.Relay") })
        {
            try
            {
                if (!File.Exists(pidFile)) continue;
                if (int.TryParse(File.ReadAllText(pidFile).Trim(), out var pid))
                {
                    using var process = Process.GetProcessById(pid);
                    // The name check keeps a recycled PID that now belongs to an unrelated process
                    // from being killed.
                    if (process.ProcessName.Contains(name, StringComparison.OrdinalIgnoreCase))
                        process.Kill(entireProcessTree: true);
                }
            }
            catch { }
            finally { try { File.Delete(pidFile); } catch { } }
        }
    }

    private static void TryWritePid(string pidFile, int pid)
    {
        try { File.WriteAllText(pidFile, pid.ToString()); } catch { }
    }

    private void RotateLog(string name)
    {
        try
        {
            var path = Path.Combine(_layout.LogsDir, name);
            var info = new FileInfo(path);
            // Rotation starts past 5 MiB and keeps a single .old generation, overwriting the
            // previous one.
            if (info is { Exists: true, Length: > 5 * 1024 * 1024 })
                File.Move(path, path + ".old", overwrite: true);
        }
        catch { }
    }

    // The relay bridges the layout's docker socket to vfkit's framed vsock
    // socket.
    private Process SpawnRelay()
    {
        var startInfo = new ProcessStartInfo(RelayBinaryPath) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, ArgumentList = { DockerSocketPath, FramedVsockSocketPath } };
        if (_layout.IsSystem)
        {
            // In the system layout the relay is asked to open the docker socket to the group as
            // well.
            startInfo.ArgumentList.Add("--group-access");
        }
        RotateLog("relay.log");
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.Exited += (sender, _) => OnCanaryDied((Process)sender!);
        process.Start();
        TryWritePid(RelayPidFile, process.Id);
        PumpAsync(process.StandardOutput, "relay.log");
        PumpAsync(process.StandardError, "relay.log");
        return process;
    }

    private Process SpawnVfkit(EngineResources resources)
    {
        // Stale sockets from a previous boot would collide with the new
        // listeners.
        File.Delete(FramedVsockSocketPath);
        File.Delete(RestSocketPath);
        // CPU and memory come from the resolved resources.
        var startInfo = new ProcessStartInfo(VfkitPath) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, ArgumentList = { "--cpus" } };
        startInfo.ArgumentList.Add(resources.Cpus.ToString());
        startInfo.ArgumentList.Add("--memory");
        startInfo.ArgumentList.Add(resources.MemoryMb.ToString());
        startInfo.ArgumentList.Add("--bootloader");
        startInfo.ArgumentList.Add(
            $"linux,kernel={KernelPath},initrd={InitrdPath}," +
            "cmdline=console=hvc0 root=/dev/vda rw rootfstype=ext4 modules=ext4 cgroup_no_v1=all");
        // /dev/vda = engine disk, /dev/vdb = persistent data.img. Order
        // matters: the cmdline roots on /dev/vda.
        startInfo.ArgumentList.Add("--device");
        // Device order sets guest naming: the first virtio-blk becomes /dev/vda, which the cmdline
        // mounts as root.
        startInfo.ArgumentList.Add("virtio-blk,path=" + DiskPath);
        startInfo.ArgumentList.Add("--device");
        startInfo.ArgumentList.Add("virtio-blk,path=" + DataDiskPath);
        startInfo.ArgumentList.Add("--device");
        startInfo.ArgumentList.Add("virtio-net,unixSocketPath=" + NetSocketPath + ",mac=" + GuestMac);
        startInfo.ArgumentList.Add("--device");
        startInfo.ArgumentList.Add("virtio-rng");
        // Console goes to a log file rather than through a pipe.
        startInfo.ArgumentList.Add("--device");
        startInfo.ArgumentList.Add("virtio-serial,logFilePath=" + ConsoleLogPath);
        startInfo.ArgumentList.Add("--device");
        startInfo.ArgumentList.Add($"virtio-vsock,port={VsockPort},socketURL={FramedVsockSocketPath},connect");
        // vfkit's REST API (state changes and inspect) on a unix socket.
        startInfo.ArgumentList.Add("--restful-uri");
        startInfo.ArgumentList.Add("unix://" + RestSocketPath);
        // Guest clock sync over vsock.
        startInfo.ArgumentList.Add("--timesync");
        startInfo.ArgumentList.Add($"vsockPort={TimesyncVsockPort}");
        // virtio-fs host shares so host paths under /Users, /Volumes and
        // /private can be mounted in the guest.
        foreach (var share in new[] { "/Users", "/Volumes", "/private" })
        {
            if (Directory.Exists(share))
            {
                startInfo.ArgumentList.Add("--device");
                // The mount tag is the path without its leading slash, so /Users is exposed as
                // Users.
                startInfo.ArgumentList.Add("virtio-fs,sharedDir=" + share + ",mountTag=" + share.TrimStart('/'));
            }
        }
        if (IsRosettaInstalled)
        {
            // Apple Rosetta share for running x86_64 binaries in the guest,
            // only when Rosetta is installed on the host.
            startInfo.ArgumentList.Add("--device");
            startInfo.ArgumentList.Add("rosetta,mountTag=rosetta");
        }
        RotateLog("vfkit.log");
        RotateLog("vm-console.log");
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.Exited += (sender, _) => OnCanaryDied((Process)sender!);
        process.Start();
        TryWritePid(VfkitPidFile, process.Id);
        PumpAsync(process.StandardOutput, "vfkit.log");
        PumpAsync(process.StandardError, "vfkit.log");
        return process;
    }

    private async Task PumpAsync(StreamReader reader, string logName)
    {
        // Drain stdout/stderr so the child never blocks on a full pipe.
        try
        {
            var path = Path.Combine(_layout.LogsDir, logName);
            string? line;
            // The two pumps of one child append to the same log, opening the file for each line.
            while ((line = await reader.ReadLineAsync()) != null)
                File.AppendAllText(path, line + Environment.NewLine);
        }
        catch { /* process exited */ }
    }

    /// <summary>
    /// Connects to docker.sock and issues GET /_ping over a raw Unix socket so
    /// the health check is self-contained (the guest's dockerd answers on the
    /// framed unix socket the relay forwards to).
    /// </summary>
    private async Task<bool> ProbeAsync(CancellationToken ct)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(DockerSocketPath), ct);
            await using var stream = new NetworkStream(socket, ownsSocket: false);
            var request =
                "GET /_ping HTTP/1.1\r\n"u8 +
                "Host: docker\r\n"u8 +
                "Connection: close\r\n\r\n"u8;
            await stream.WriteAsync(request.ToArray(), ct);
            var buffer = new byte[256];
            var read = await stream.ReadAsync(buffer, ct);
            // Only the first read of up to 256 bytes is inspected, and the status line must
            // contain " 200 ".
            return read > 0 && Encoding.ASCII.GetString(buffer, 0, read).Contains(" 200 ");
        }
        catch
        {
            return false;
        }
    }

    // A vfkit that exits without being asked — e.g. the user killed the raw
    // vfkit/gvproxy process from Activity Monitor — is relaunched through the
    // ordinary full start.
    private void OnCanaryDied(Process sender)
    {
        // KillProcesses nulls the fields before killing, so processes this host ends itself fail
        // the identity check below and do not trigger a restart.
        if (_intentionalStop) return;
        lock (_gate)
        {
            if (sender != _vfkit && sender != _gvproxy && sender != _relay) return;
        }
        if (!_restartBudget.TryBegin())
        {
            // Once the budget is spent, the engine is left stopped with no active resources.
            SetResources(null, null);
            SetStatus(EngineStatus.Stopped, "engine was stopped externally");
            return;
        }
        SetStatus(EngineStatus.Starting, "engine stopped externally — restarting");
        _ = Task.Run(async () =>
        {
            // Escalate on repeats: an immediate retry of a vfkit that dies at
            // boot would be a fork loop.
            await Task.Delay(_restartBudget.AttemptCount switch
            {
                1 => 0,
                2 => 2000,
                _ => 5000
            });
            try { await StartAsync(); }
            catch (Exception ex) { SetStatus(EngineStatus.Error, ex.Message); }
        });
    }

    /// <summary>
    /// Stops the engine: asks vfkit over its REST API to stop the VM, waits
    /// up to 10 s for it to exit, then kills whatever is left.
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        // This is set before the REST stop so the Exited handlers and the watchdog ignore the
        // deliberate exit.
        _intentionalStop = true;
        Process? vfkit;
        lock (_gate) vfkit = _vfkit;
        if (vfkit is { HasExited: false })
            await TryRestStopAsync(ct);

        // Give vfkit up to 10 s to tear down gracefully.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        // Only vfkit is waited on. gvproxy and the relay are killed unconditionally afterwards.
        while (vfkit is { HasExited: false } && DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            await Task.Delay(200, ct);

        KillProcesses();
        SetResources(null, null);
        SetStatus(EngineStatus.Stopped);
    }

    public async Task RestartAsync(CancellationToken ct = default)
    {
        await StopAsync(ct);
        await StartAsync(ct);
    }

    /// <summary>
    /// Reattaches to a VM a previous host process left running: only when no
    /// children are held yet, Docker already answers, and every recorded PID
    /// still names its process.
    /// </summary>
    private async Task<bool> TryAdoptRunningEngineAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            // Adoption applies only to a fresh instance or one whose children were cleared. Held
            // children always go through the normal start path.
            if (_vfkit is not null || _gvproxy is not null || _relay is not null) return false;
        }

        if (!await ProbeAsync(ct))
        {
            AdoptLog("probe: no dockerd answering — cold start");
            return false;
        }

        var vfkit = TryOpenPidProcess(VfkitPidFile, "vfkit");
        var gvproxy = TryOpenPidProcess(GvproxyPidFile, "gvproxy");
        var relay = TryOpenPidProcess(RelayPidFile, "BoxCar.Relay");
        if (vfkit is null || gvproxy is null || relay is null)
        {
            AdoptLog($"pid files unresolvable (vfkit={vfkit?.Id.ToString() ?? "null"}, gvproxy={gvproxy?.Id.ToString() ?? "null"}, relay={relay?.Id.ToString() ?? "null"}) — full restart");
            vfkit?.Dispose();
            gvproxy?.Dispose();
            relay?.Dispose();
            return false;
        }

        AdoptLog($"adopted vfkit={vfkit.Id} gvproxy={gvproxy.Id} relay={relay.Id}");
        lock (_gate)
        {
            _vfkit = vfkit;
            _gvproxy = gvproxy;
            _relay = relay;
        }

        var inspected = await TryRestInspectAsync(ct);
        SetResources(
            inspected is { } sizing ? new EngineResources(sizing.Cpus, sizing.MemoryMb, ExistingDataDiskGb()) : null,
            null);
        OnRunning("vfkit VM via " + DockerSocketPath + " (adopted)");
        // Adopted processes have no Exited handler wired here, so their liveness is polled every 3
        // s instead.
        _ = Task.Run(() => WatchAdoptedTrioAsync(vfkit, gvproxy, relay));
        return true;
    }

    private void AdoptLog(string message) => EngineLog("adopt: " + message);

    /// <summary>
    /// Appends a timestamped line to engine.log in the logs directory.
    /// </summary>
    private void EngineLog(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(_layout.LogsDir, "engine.log"),
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch { /* diagnostics never affect the host */ }
    }

    private static Process? TryOpenPidProcess(string pidFile, string expectedName)
    {
        try
        {
            if (!File.Exists(pidFile)) return null;
            if (!int.TryParse(File.ReadAllText(pidFile).Trim(), out var pid)) return null;
            var process = Process.GetProcessById(pid);
            if (process.ProcessName.Contains(expectedName, StringComparison.OrdinalIgnoreCase))
                return process;
            process.Dispose();
        }
        catch { }
        return null;
    }

    private async Task WatchAdoptedTrioAsync(Process vfkit, Process gvproxy, Process relay)
    {
        while (!_intentionalStop)
        {
            lock (_gate)
            {
                // The poll ends as soon as the held trio is replaced or cleared, so a stale
                // watcher never restarts a newer engine.
                if (vfkit != _vfkit || gvproxy != _gvproxy || relay != _relay) break;
            }
            try
            {
                if (vfkit.HasExited) { OnCanaryDied(vfkit); break; }
                if (gvproxy.HasExited) { OnCanaryDied(gvproxy); break; }
                if (relay.HasExited) { OnCanaryDied(relay); break; }
            }
            catch { break; }
            await Task.Delay(3000).ConfigureAwait(false);
        }
    }

    private void KillProcesses()
    {
        Process? vfkit, gvproxy, relay;
        lock (_gate)
        {
            vfkit = _vfkit;
            gvproxy = _gvproxy;
            relay = _relay;
            _vfkit = null;
            _gvproxy = null;
            _relay = null;
        }
        // Whole process trees are killed. Handles are disposed even for processes that had already
        // exited.
        foreach (var process in new[] { vfkit, gvproxy, relay })
        {
            if (process is { HasExited: false })
            {
                try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            }
            process?.Dispose();
        }
        foreach (var pidFile in new[] { VfkitPidFile, GvproxyPidFile, RelayPidFile })
        {
            try { File.Delete(pidFile); } catch { /* absent is fine */ }
        }
    }

    /// <summary>
    /// Reads cpus and memory (MiB) from a running vfkit's REST inspect
    /// endpoint. Null when the API socket is absent/unreachable or the
    /// answer cannot be parsed.
    /// </summary>
    private async Task<(int Cpus, int MemoryMb)?> TryRestInspectAsync(CancellationToken ct)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(RestSocketPath), ct).ConfigureAwait(false);
            await using var stream = new NetworkStream(socket, ownsSocket: false);

            var request =
                "GET /vm/inspect HTTP/1.1\r\n"u8 +
                "Host: vfkit\r\n"u8 +
                "Connection: close\r\n\r\n"u8;
            await stream.WriteAsync(request.ToArray(), ct).ConfigureAwait(false);

            using var response = new MemoryStream();
            await stream.CopyToAsync(response, ct).ConfigureAwait(false);
            var text = Encoding.UTF8.GetString(response.ToArray());
            return VfkitEngineHost.ParseInspect(text);
        }
        catch { return null; }
    }

    // Where macOS installs the Rosetta binary.
    public const string RosettaPath = "/Library/Apple/usr/share/rosetta/rosetta";

    internal static (int Cpus, int MemoryMb)? ParseInspect(string response)
    {
        // The HTTP headers are skipped by starting at the first '{'. Without one the result is
        // null.
        var body = response.IndexOf('{');
        if (body < 0) return null;
        try
        {
            using var document = JsonDocument.Parse(response[body..]);
            if (document.RootElement.TryGetProperty("cpus", out var cpusElement) &&
                document.RootElement.TryGetProperty("memory", out var memoryElement) &&
                cpusElement.TryGetInt32(out var cpus) &&
                memoryElement.TryGetInt64(out var memory) &&
                cpus > 0 && memory > 0)
            {
                // Normalise to MiB when the value is in bytes.
                var memoryMb = memory >= 1024 * 1024 ? memory >> 20 : memory;
                return (cpus, (int)Math.Min(int.MaxValue, memoryMb));
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Asks vfkit over its REST API to stop the VM (see <see cref="StopAsync"/>).
    /// </summary>
    private async Task<bool> TryRestStopAsync(CancellationToken ct)
    {
        // The body is ASCII, so its string length equals the byte count used in Content-Length.
        const string body = "{\"state\":\"Stop\"}";
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(RestSocketPath), ct);
            await using var stream = new NetworkStream(socket, ownsSocket: false);
            var request =
                "POST /vm/state HTTP/1.1\r\n" +
                "Host: vfkit\r\n" +
                "Content-Type: application/json\r\n" +
                $"Content-Length: {body.Length}\r\n" +
                "Connection: close\r\n" +
                "\r\n" + body;
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request), ct);
            var buffer = new byte[256];
            var read = await stream.ReadAsync(buffer, ct);
            return read > 0 && Encoding.ASCII.GetString(buffer, 0, read).Contains(" 200 ");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Stops the guest and deletes disk.img and data.img.</summary>
    public async Task ResetAsync(CancellationToken ct = default)
    {
        // The stop comes first so vfkit releases both disk images before they are deleted.
        await StopAsync(ct);
        File.Delete(DiskPath);
        File.Delete(DataDiskPath);
    }

    public void Dispose()
    {
        // Dispose only releases the process handles and leaves the children running, so a later
        // start can adopt them through their PID files.
        _intentionalStop = true;
        _disposed = true;
        Process? vfkit, gvproxy, relay;
        lock (_gate)
        {
            vfkit = _vfkit;
            gvproxy = _gvproxy;
            relay = _relay;
            _vfkit = null;
            _gvproxy = null;
            _relay = null;
        }
        vfkit?.Dispose();
        gvproxy?.Dispose();
        relay?.Dispose();
    }
}
