using BoxCar.Core.Prerequisites;
using BoxCar.Engine.Windows.HyperV;
using BoxCar.Engine.Windows.Wsl;
using Microsoft.Win32;

namespace BoxCar.Engine.Windows.Prerequisites;

/// <summary>
/// The steps BoxCar performs as Administrator. Runs inside BoxCar.FirstRunSetup.exe, which
/// carries the requireAdministrator manifest.
///
/// Everything the unprivileged app cannot do lives here: enabling the Windows features (DISM),
/// updating WSL, and registering the hvsock service the engine is reached on.
/// </summary>
public static class WindowsSetupSteps
{
    /// <summary>
    /// Same strings as the checker's prerequisite ids; the helper receives them as the --steps
    /// list.
    /// </summary>
    public const string WslStep = "wsl";
    public const string WslRuntimeStep = "wsl-runtime";
    public const string HvSockStep = "hvsock";

    /// <summary>ERROR_SUCCESS_REBOOT_REQUIRED — the feature applied but the kernel is not loaded.</summary>
    private const int ErrorSuccessRebootRequired = 3010;

    /// <summary>
    /// The exit codes are read by the unprivileged checker, so changing a value here changes how it
    /// reports the outcome.
    /// </summary>
    public const int ExitSuccess = 0;
    public const int ExitFailed = 1;
    public const int ExitAccessDenied = 2;
    public const int ExitRebootRequired = 3;

    private static readonly string[] WslFeatures =
    {
        "Microsoft-Windows-Subsystem-Linux",
        "VirtualMachinePlatform",
    };

    /// <summary>
    /// Where BoxCar records that Windows features were enabled and a restart is pending.
    /// Written here (elevated) and read by the unprivileged part of BoxCar, so that a pending
    /// restart is reported as such rather than as a WSL problem.
    /// </summary>
    public static string RebootMarkerPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BoxCar", "reboot-required");

    public static bool IsRebootMarked
    {
        get
        {
            // The marker lives under ProgramData so the elevated writer and the unprivileged
            // reader see the same file.
            try { return File.Exists(RebootMarkerPath); }
            catch { return false; } // unreadable is not proof of a pending restart; the probe decides
        }
    }

    /// <summary>
    /// Whether Windows' component servicing reports a pending restart.
    /// </summary>
    public static bool IsWindowsRebootPending()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            // Only the key's existence is checked; its values are ignored.
            return key is not null;
        }
        catch { return false; } // unreadable means no certainty — return false
    }

    /// <summary>
    /// Runs the named steps: the hvsock registration first, then the features, then the WSL
    /// updater (it needs the subsystem enabled).
    /// </summary>
    public static async Task<PrerequisiteInstallOutcome> RunAsync(
        IReadOnlyCollection<string> steps,
        IProgress<string>? log = null,
        CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows())
            return new PrerequisiteInstallOutcome(false, false, "Windows only");
        if (steps.Count == 0) return PrerequisiteInstallOutcome.Nothing;

        bool rebootRequired = false;
        var failures = new List<string>();

        // The registrations are registry writes; they cannot need a restart themselves.
        if (steps.Contains(HvSockStep))
        {
            // A failed registration is recorded but does not stop the feature steps.
            if (TryRegisterHvSock(log) is { Length: > 0 } hvSockFailure)
                failures.Add(hvSockFailure);
        }

        if (steps.Contains(WslStep))
        {
            (bool ok, bool reboot) = await EnableWslFeaturesAsync(log, ct).ConfigureAwait(false);
            // A reboot from the features blocks the update below within this run.
            rebootRequired |= reboot;
            if (!ok) failures.Add("could not enable the WSL 2 Windows features");
        }

        // wsl --update only works once the features are on, and is pointless if a restart is owed
        // (it needs the new kernel driver, which is not loaded yet). Skip rather than fail.
        if ((steps.Contains(WslStep) || steps.Contains(WslRuntimeStep)) && !rebootRequired)
        {
            // An update failure is logged and not counted as a failure, since the in-box WSL still
            // works.
            if (!await UpdateWslRuntimeAsync(log, ct).ConfigureAwait(false))
                log?.Report("wsl --update did not complete; the in-box WSL 2 will be used");
        }

        // Written even when another step failed, so the checker reports the restart rather than a
        // WSL fault.
        if (rebootRequired) MarkRebootRequired(log);

        bool success = failures.Count == 0;
        return new PrerequisiteInstallOutcome(
            Success: success,
            RestartRequired: rebootRequired,
            Summary: success
                ? (rebootRequired ? "Windows features enabled — restart to finish" : "setup complete")
                : string.Join("; ", failures),
            RestartInstruction: rebootRequired
                ? "Restart Windows to finish enabling WSL 2."
                : null);
    }

    private static string? TryRegisterHvSock(IProgress<string>? log)
    {
        try
        {
            if (HvSockRegistry.IsServiceRegistered())
            {
                log?.Report("fast transport already registered");
                return null;
            }

            HvSockRegistry.RegisterService();
            log?.Report("registered the hvsock fast transport");
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return "registering the fast transport needs administrator";
        }
        catch (Exception ex)
        {
            return $"registering the fast transport failed: {ex.Message}";
        }
    }

    /// <returns>
    /// ok: every requested feature is on or will be once Windows restarts.
    /// rebootRequired: at least one feature applied but the kernel has not loaded its driver.
    /// </returns>
    private static async Task<(bool ok, bool rebootRequired)> EnableWslFeaturesAsync(
        IProgress<string>? log, CancellationToken ct)
    {
        bool ok = true;
        bool reboot = false;

        foreach (string feature in WslFeatures)
        {
            log?.Report($"enabling Windows feature {feature}…");

            // /all enables the features the listed one depends on.
            CommandResult result = await CommandRunner.RunAsync(
                "dism.exe",
                $"/online /enable-feature /featurename:{feature} /all /norestart /quiet",
                timeout: TimeSpan.FromMinutes(10),
                ct: ct).ConfigureAwait(false);

            // 3010 is checked before Success because it must count as applied with a restart owed,
            // not as a plain success or a failure.
            if (result.ExitCode == ErrorSuccessRebootRequired)
            {
                log?.Report($"{feature} enabled — needs a restart");
                reboot = true;
            }
            else if (result.Success)
            {
                log?.Report($"{feature} enabled");
            }
            else
            {
                // One feature failing does not stop the next from being tried.
                ok = false;
                // DISM refuses outright when virtualization is off in firmware; say so rather
                // than leaving the user with an opaque exit code.
                log?.Report($"{feature} failed (dism exit {result.ExitCode}). "
                            + "If this machine has virtualization disabled in its firmware/BIOS, "
                            + "turn it on and try again.");
            }
        }

        return (ok, reboot);
    }

    private static async Task<bool> UpdateWslRuntimeAsync(IProgress<string>? log, CancellationToken ct)
    {
        log?.Report("updating the WSL runtime and kernel…");

        // Updates both the user-mode package and the kernel.
        CommandResult result = await CommandRunner.RunAsync(
            "wsl.exe", "--update",
            timeout: TimeSpan.FromMinutes(10),
            stdoutEncoding: System.Text.Encoding.Unicode, // wsl.exe writes UTF-16
            ct: ct).ConfigureAwait(false);

        if (result.Success) log?.Report("WSL runtime up to date");
        return result.Success;
    }

    private static void MarkRebootRequired(IProgress<string>? log)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RebootMarkerPath)!);
            // Only the file's existence is read; the timestamp is informational.
            File.WriteAllText(RebootMarkerPath, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            log?.Report($"could not record the pending restart: {ex.Message}");
        }
    }
}
