/*
 * Turns the machine's state into a list of prerequisites and hands the installable ones to an
 * elevated helper. ProbeAsync checks the Windows build first, then gathers WSL capabilities,
 * reboot markers, helper presence and hvsock registration, and passes them to the pure Describe,
 * which builds one item each for WSL, the WSL runtime, hvsock and the engine image. InstallAsync
 * takes the items marked CanInstall, launches the helper through UAC with their ids as steps,
 * tails the helper's log into the progress sink, and maps its exit code to an outcome.
 * TryRestartAsync schedules the restart that a reboot-required outcome asks for.
 */
using BoxCar.Core;
using BoxCar.Core.Prerequisites;
using BoxCar.Engine.Windows.HyperV;
using BoxCar.Engine.Windows.Wsl;
using Microsoft.Win32;

namespace BoxCar.Engine.Windows.Prerequisites;

/// <summary>
/// What the engine needs before it can start, and the hand off to setting it up.
///
/// Enabling Windows features and writing the hvsock registration need administrator, so the
/// actual work is done by BoxCar.FirstRunSetup.exe, started elevated. This class reports what is
/// missing and launches that binary.
/// </summary>
public sealed class WindowsPrerequisiteChecker : IPrerequisiteChecker
{
    /// <summary>The lowest Windows 10 build that ships WSL2.</summary>
    public const int MinimumWindowsBuild = 19041;

    /// <summary>
    /// These ids double as the step names passed to the helper through --steps; the first three
    /// equal the step constants in WindowsSetupSteps, so changing one here without the other makes
    /// the helper skip that step.
    /// </summary>
    public const string WindowsBuildId = "windows-build";
    public const string WslId = "wsl";
    public const string WslRuntimeId = "wsl-runtime";
    public const string HvSockId = "hvsock";
    public const string EngineImageId = "engine-image";

    private const string WslDocsUrl = "https://learn.microsoft.com/windows/wsl/install";

    public string PlatformName => "Windows (WSL 2)";

    /// <summary>
    /// Both paths are resolved once, at construction; a helper that is absent then stays null for
    /// this instance's lifetime, even if the file appears later.
    /// </summary>
    private readonly string _rootfsTarball;
    private readonly string? _helperPath;

    public WindowsPrerequisiteChecker(string? rootfsTarball = null, string? helperPath = null)
    {
        _rootfsTarball = rootfsTarball ?? Path.Combine(AppContext.BaseDirectory, "rootfs.tar.gz");

        var helper = helperPath ?? Path.Combine(AppContext.BaseDirectory, "BoxCar.FirstRunSetup.exe");
        // Keeping null rather than the missing path lets every Describe item turn CanInstall off
        // and lets InstallAsync refuse early with a clear message.
        _helperPath = File.Exists(helper) ? helper : null;
    }

    /// <summary>
    /// Checks the Windows build, then probes WSL and describes every prerequisite.
    /// </summary>
    public async Task<PrerequisiteReport> ProbeAsync(CancellationToken ct = default)
    {
        // Off Windows there is nothing to check, so an empty report is returned rather than one
        // full of failures.
        if (!OperatingSystem.IsWindows()) return PrerequisiteReport.Empty;

        var build = Environment.OSVersion.Version.Build;
        // Example: build 18363 is below 19041, so the report holds only the Blocked build item and
        // WSL is never probed; build 19045 goes on to the full probe.
        if (build < MinimumWindowsBuild)
        {
            // No amount of installing gets WSL2 onto a build that never had the kernel.
            return new PrerequisiteReport(new[]
            {
                new Prerequisite
                {
                    Id = WindowsBuildId,
                    Title = "Windows 10 version 2004 or newer",
                    Importance = PrerequisiteImportance.Required,
                    State = PrerequisiteState.Blocked,
                    Detail = $"This machine is build {build}; WSL 2 needs {MinimumWindowsBuild} or newer. "
                           + "Update Windows, then start BoxCar again.",
                    HelpUrl = WslDocsUrl,
                },
            });
        }

        WslCapabilities wsl = await WslCli.ProbeCapabilitiesAsync(ct).ConfigureAwait(false);

        // A pending restart counts if either BoxCar's own marker file exists or the component
        // servicing key says so; either one alone is enough.
        return Describe(wsl,
            rebootPending: WindowsSetupSteps.IsRebootMarked || WindowsSetupSteps.IsWindowsRebootPending(),
            helperAvailable: _helperPath is not null,
            hvSockRegistered: HvSockRegistry.IsServiceRegistered(),
            engineImagePath: _rootfsTarball);
    }

    /// <summary>Pure: what the machine's state means as prerequisites. Unit-tested directly.</summary>
    internal static PrerequisiteReport Describe(
        WslCapabilities wsl,
        bool rebootPending,
        bool helperAvailable,
        bool hvSockRegistered,
        string engineImagePath)
    {
        // The order here is the order items appear in the report.
        return new PrerequisiteReport(new[]
        {
            DescribeWsl(wsl, rebootPending, helperAvailable),
            DescribeWslRuntime(wsl, helperAvailable),
            DescribeHvSock(hvSockRegistered, helperAvailable),
            DescribeEngineImage(engineImagePath),
        });
    }

    private static Prerequisite DescribeWsl(WslCapabilities wsl, bool rebootPending, bool helperAvailable)
    {
        // Starts from the Missing state with install options, then narrows it with record copies
        // for the satisfied and restart cases.
        var item = new Prerequisite
        {
            Id = WslId,
            Title = "WSL 2",
            Importance = PrerequisiteImportance.Required,
            State = PrerequisiteState.Missing,
            CanInstall = helperAvailable,
            NeedsElevation = true,
            ManualCommand = "wsl --install --no-distribution",
            HelpUrl = WslDocsUrl,
        };

        if (wsl.Usable)
        {
            // A working WSL clears CanInstall and NeedsElevation so InstallAsync will not send
            // this item to the helper.
            item = item with
            {
                State = PrerequisiteState.Satisfied,
                Detail = wsl.RuntimeVersion is { } v
                    ? $"WSL {v} is installed"
                    : "WSL 2 is installed (in-box build)",
                CanInstall = false,
                NeedsElevation = false,
            };
            return item;
        }

        // Checked only after Usable, so a machine that already runs WSL is reported satisfied even
        // if a restart is still pending for another reason.
        if (rebootPending)
        {
            // Features were enabled but this boot predates that. Installing again does nothing;
            // the only fix is a restart, and the engine cannot start until it happens.
            return item with
            {
                State = PrerequisiteState.NeedsRestart,
                Detail = "WSL 2 is installed but Windows has not restarted yet. "
                       + "Restart to finish, then BoxCar will start its engine.",
                CanInstall = false,
            };
        }

        // Faults without their own message, such as NoDistributions or Unknown, fall through to
        // the diagnostic text when WSL produced one, and to the generic sentence otherwise.
        string reason = wsl.Fault switch
        {
            WslFault.VirtualizationUnavailable =>
                "WSL 2 needs the Virtual Machine Platform. BoxCar can turn it on; if that fails, "
              + "virtualization (Intel VT-x / AMD-V) is switched off in this machine's firmware "
              + "and has to be enabled there first.",
            WslFault.KernelUpdateRequired =>
                "WSL 2's kernel component is out of date and has to be updated before the engine can boot.",
            WslFault.OptionalComponentMissing =>
                "The Windows Subsystem for Linux is not enabled. BoxCar needs it to run the engine.",
            _ when wsl.Diagnostic is { Length: > 0 } d =>
                "WSL 2 did not answer: " + d,
            _ =>
                "WSL 2 is not available on this machine.",
        };

        string detail = reason;
        // Without the helper the item cannot be installed from the app, so the detail points the
        // user at the manual command instead.
        if (!helperAvailable)
            detail += " The BoxCar setup helper is missing from this install, "
                    + "so run the command below from an administrator prompt.";

        // Only a kernel fault swaps the suggested command to wsl --update; every other fault keeps
        // the install command set above.
        return item with
        {
            Detail = detail,
            ManualCommand = wsl.Fault == WslFault.KernelUpdateRequired
                ? "wsl --update"
                : item.ManualCommand,
        };
    }

    private static Prerequisite DescribeWslRuntime(WslCapabilities wsl, bool helperAvailable)
    {
        // Example: Usable true with HasModernRuntime false gives Missing and, with the helper
        // present, CanInstall true; Usable false gives Satisfied here because the WSL item already
        // reports the problem.
        bool ok = !wsl.Usable || wsl.HasModernRuntime; // no WSL at all is reported by the WSL item
        return new Prerequisite
        {
            Id = WslRuntimeId,
            Title = "Current WSL runtime",
            Importance = PrerequisiteImportance.Recommended,
            State = ok ? PrerequisiteState.Satisfied : PrerequisiteState.Missing,
            Detail = ok
                ? (wsl.RuntimeVersion is { } v ? $"WSL {v}" : "checked with WSL 2")
                : "This machine runs the older in-box WSL. Updating gets a newer kernel and "
                  + "faster startup; the engine works either way.",
            CanInstall = !ok && helperAvailable,
            NeedsElevation = true,
            ManualCommand = "wsl --update",
        };
    }

    private static Prerequisite DescribeHvSock(bool registered, bool helperAvailable)
    {
        // Recommended rather than required: without the registration Docker calls go through a
        // slower relay, so the engine is slower but still works.
        return new Prerequisite
        {
            Id = HvSockId,
            Title = "Fast engine transport",
            Importance = PrerequisiteImportance.Recommended,
            State = registered ? PrerequisiteState.Satisfied : PrerequisiteState.Missing,
            Detail = registered
                ? "hvsock is registered — Docker calls take the direct path"
                : "Without the hvsock registration every Docker call rides a slower relay. "
                  + "One registry key, and BoxCar can add it.",
            CanInstall = !registered && helperAvailable,
            NeedsElevation = true,
            ManualCommand = "BoxCar.FirstRunSetup.exe",
        };
    }

    private static Prerequisite DescribeEngineImage(string engineImagePath)
    {
        // Existence is the only check; a damaged or truncated tarball is still reported as
        // present.
        bool present = File.Exists(engineImagePath);
        return new Prerequisite
        {
            Id = EngineImageId,
            Title = "Engine image",
            Importance = PrerequisiteImportance.Required,
            State = present ? PrerequisiteState.Satisfied : PrerequisiteState.Blocked,
            Detail = present
                ? "the engine image shipped with this install"
                : $"rootfs.tar.gz is missing from {Path.GetDirectoryName(engineImagePath)}. "
                  + "Reinstall BoxCar to restore it.",
        };
    }

    /// <summary>
    /// Runs the installable steps elevated through BoxCar.FirstRunSetup.exe, which raises UAC.
    /// </summary>
    public async Task<PrerequisiteInstallOutcome> InstallAsync(
        IReadOnlyList<Prerequisite> items,
        IProgress<string>? log = null,
        CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows())
            return new PrerequisiteInstallOutcome(false, false, "Windows only");

        // Distinct keeps an id that appears in several items from being passed to the helper
        // twice.
        var steps = items.Where(i => i.CanInstall).Select(i => i.Id).Distinct().ToArray();
        if (steps.Length == 0) return PrerequisiteInstallOutcome.Nothing;

        // Checked after the empty case so a machine with nothing to install reports Nothing even
        // when the helper is missing.
        if (_helperPath is null)
            return new PrerequisiteInstallOutcome(false, false, "BoxCar.FirstRunSetup.exe is missing from this install");

        return await RunElevatedAsync(steps, log, ct).ConfigureAwait(false);
    }

    private async Task<PrerequisiteInstallOutcome> RunElevatedAsync(
        string[] steps, IProgress<string>? log, CancellationToken ct)
    {
        Directory.CreateDirectory(AppPaths.LogsDir);
        // The name carries local time down to the second, so each run writes its own log file.
        string logPath = Path.Combine(AppPaths.LogsDir, $"setup-{DateTime.Now:yyyyMMdd-HHmmss}.log");

        // Verb runas with shell execute is what raises the consent prompt; it also means output
        // cannot be redirected, which is why progress comes back through the log file instead.
        var psi = new System.Diagnostics.ProcessStartInfo(_helperPath!)
        {
            UseShellExecute = true, // the only way to get the consent dialog
            Verb = "runas",
        };
        // Each argument is added separately so the log path is quoted correctly even if it
        // contains spaces.
        psi.ArgumentList.Add("--install");
        psi.ArgumentList.Add("--steps");
        psi.ArgumentList.Add(string.Join(',', steps));
        psi.ArgumentList.Add("--log");
        psi.ArgumentList.Add(logPath);

        System.Diagnostics.Process? process;
        try
        {
            process = System.Diagnostics.Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is the cancelled error Windows raises when the user declines the
            // consent prompt, so nothing has run and no changes were made.
            return new PrerequisiteInstallOutcome(false, false, "Setup needs administrator approval — nothing was changed.");
        }
        catch (Exception ex)
        {
            return new PrerequisiteInstallOutcome(false, false, $"could not start setup: {ex.Message}");
        }

        if (process is null) return new PrerequisiteInstallOutcome(false, false, "could not start setup");

        using (process)
        {
            // The tail runs alongside the wait and is awaited after exit so its final pass can
            // report lines written just before the helper finished.
            Task tail = System.Threading.Tasks.Task.Run(() => TailAsync(logPath, log, process, ct), ct);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            await tail.ConfigureAwait(false);

            // Codes 0, 2 and 3 carry the same values as ExitSuccess, ExitAccessDenied and
            // ExitRebootRequired in WindowsSetupSteps; any other code, including ExitFailed,
            // points the user at the log file.
            return process.ExitCode switch
            {
                0 => new PrerequisiteInstallOutcome(true, false, "Setup complete."),
                3 => new PrerequisiteInstallOutcome(true, true, "Windows features enabled.",
                     "Restart Windows to finish enabling WSL 2."),
                2 => new PrerequisiteInstallOutcome(false, false, "Setup was not allowed to run as administrator."),
                _ => new PrerequisiteInstallOutcome(false, false, $"Setup failed — see {logPath}."),
            };
        }
    }

    private static async Task TailAsync(string logPath, IProgress<string>? log,
        System.Diagnostics.Process process, CancellationToken ct)
    {
        // With no progress sink there is nothing to report, so the log is never opened.
        if (log is null) return;

        long position = 0;
        while (!ct.IsCancellationRequested)
        {
            // Checked before this pass, so lines written just before the helper exits are still
            // read by one last pass.
            bool exited = process.HasExited;
            try
            {
                if (File.Exists(logPath))
                {
                    // The position is carried across passes so each pass reports only new lines.
                    var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    try
                    {
                        // Seeking to the saved position skips everything already reported; the
                        // file may not exist yet on early passes because the helper creates it.
                        stream.Position = position;
                        using var reader = new StreamReader(stream);
                        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
                            if (line.Length > 0) log.Report(line);
                        // The reader has consumed up to the end of the file, so the stream
                        // position marks where the next pass starts.
                        position = stream.Position;
                    }
                    finally
                    {
                        await stream.DisposeAsync();
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch { /* the log is advisory */ }

            // Returning only after a pass that began with the helper already exited guarantees one
            // complete read after the last write.
            if (exited) return;

            try { await System.Threading.Tasks.Task.Delay(250, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Restarts Windows after 20 seconds, restarting registered applications afterwards.
    /// </summary>
    public async Task<bool> TryRestartAsync(CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows()) return false;
        // The /g switch restarts Windows and then restarts registered applications, /t 20 gives
        // the user twenty seconds, and the 15-second timeout bounds only the shutdown.exe call,
        // which returns once the restart is scheduled.
        CommandResult result = await CommandRunner.RunAsync(
            "shutdown.exe", "/g /t 20 /c \"BoxCar is finishing WSL 2 setup\"",
            timeout: TimeSpan.FromSeconds(15), ct: ct).ConfigureAwait(false);
        // Success means the restart was scheduled, not that it has happened.
        return result.Success;
    }
}
