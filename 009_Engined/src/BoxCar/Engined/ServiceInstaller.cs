using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BoxCar.Core;
using BoxCar.Core.Backends;
using BoxCar.Core.Prerequisites;
using BoxCar.Engine.Mac;
using BoxCar.Engine.Windows;

namespace BoxCar.Engined;

/// <summary>
/// The --install flow: put this binary and the dockerd beside it at a machine location, make
/// sure the account can use it, register the operating system's always-running mechanism, and
/// start it. Run elevated; the mechanism itself (LaunchDaemon / scheduled task / systemd unit)
/// knows nothing about the bundle, so the same install works from any copy of the app.
/// </summary>
internal static class ServiceInstaller
{
    /// <summary>
    /// Every external command gets this limit; a step that hangs longer counts as failed rather
    /// than stalling the install.
    /// </summary>
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Installs the always-running engine. <paramref name="options"/>' --user overrides who
    /// joins the group (macOS/Linux); --account names the account a Windows scheduled task
    /// runs as (default: whoever launched the installer).
    /// </summary>
    public static async Task<int> InstallAsync(CommandLine options)
    {
        // Every later step writes machine locations or registers a system service, so an
        // unprivileged run stops here before changing anything.
        if (!Environment.IsPrivilegedProcess)
        {
            Console.Error.WriteLine(OperatingSystem.IsWindows()
                ? "engined: install needs an elevated (Administrator) prompt"
                : "engined: install needs root — run it with sudo");
            return 1;
        }

        // Linux reuses the distribution's dockerd unit, so none of the binary path, layout or
        // marker handling below applies there.
        if (OperatingSystem.IsLinux())
        {
            return await InstallLinuxAsync(options).ConfigureAwait(false);
        }

        string engined = Environment.ProcessPath ?? throw new InvalidOperationException("cannot resolve this executable's path");
        // A translocated path is a temporary copy, so a LaunchDaemon pointing at it would lose its
        // binary once that copy goes away.
        if (engined.Contains("/AppTranslocation/", StringComparison.Ordinal))
        {
            Console.Error.WriteLine("engined: BoxCar is running from a translocated path — move BoxCar.app to /Applications, open it once, then install");
            return 1;
        }

        var layout = EngineLayout.Machine;
        layout.EnsureCreated();

        // Null means nobody is added to the group, which is the case for a plain root login with
        // no SUDO_USER.
        string? user = options.Get("--user") ?? InvokingUser();
        if (OperatingSystem.IsMacOS())
        {
            if (await InstallMacAsync(engined, layout, user).ConfigureAwait(false) != 0)
            {
                return 1;
            }
        }
        else
        {
            // The task account defaults to the launching account even when --user names someone
            // else for the group.
            string account = options.Get("--account") ?? (Environment.UserDomainName + "\\" + Environment.UserName);
            if (await InstallWindowsAsync(engined, layout, user, account).ConfigureAwait(false) != 0)
            {
                return 1;
            }
        }

        Console.WriteLine();
        Console.WriteLine($"Installed. The engine now starts at boot and serves {layout.DockerHost}.");
        if (user != null)
        {
            Console.WriteLine($"{user} must sign out and back in once for the new group membership to apply.");
        }

        Console.WriteLine("Quit BoxCar with \"Quit and stop engine\" first if it was running its own engine —");
        Console.WriteLine("two engines would contend for the same published ports. Its images and volumes are not moved.");
        return 0;
    }

    private static async Task<int> InstallMacAsync(string engined, EngineLayout layout, string? user)
    {
        // dseditgroup refuses an existing name, so create it only when it is absent.
        bool groupExists = (await Run("dscl", [".", "-read", "/Groups/" + MacEngineService.Group]).ConfigureAwait(false)).Success;
        // A failed create stops the install, because the membership edit and the socket's group
        // access depend on the group.
        if (!groupExists && !await Step("create group " + MacEngineService.Group, "dseditgroup", ["-o", "create", "-r", "BoxCar engine users", MacEngineService.Group]).ConfigureAwait(false))
        {
            return 1;
        }

        if (user != null && !await Step("add " + user + " to " + MacEngineService.Group, "dseditgroup", ["-o", "edit", "-a", user, "-t", "user", MacEngineService.Group]).ConfigureAwait(false))
        {
            return 1;
        }

        string plist = MacEngineService.PlistPath;
        await File.WriteAllTextAsync(plist, MacEngineService.BuildPlist(engined, layout.LogsDir)).ConfigureAwait(false);
        // Mode 0644 gives root write access only and lets everyone else read; launchd expects a
        // system daemon plist to be root-writable only.
        File.SetUnixFileMode(plist, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);

        // The marker is written before bootstrap, so status reports installed even if the load
        // step fails.
        await WriteMarkerAsync(layout, "root").ConfigureAwait(false);

        // bootout fails when nothing is loaded yet, so its result is ignored.
        await Run("launchctl", ["bootout", "system/" + MacEngineService.Label]).ConfigureAwait(false);
        return await Step("load the LaunchDaemon", "launchctl", ["bootstrap", "system", plist]).ConfigureAwait(false) ? 0 : 1;
    }

    private static async Task<int> InstallWindowsAsync(string engined, EngineLayout layout, string? user, string account)
    {
        // net localgroup fails when the group or the membership already exists, so its
        // results are ignored.
        await Run("net", ["localgroup", WindowsEngineService.Group, "/add"]).ConfigureAwait(false);
        if (user != null)
        {
            await Run("net", ["localgroup", WindowsEngineService.Group, user, "/add"]).ConfigureAwait(false);
        }

        // The named account needs full access to the engine directory. (OI)(CI) flows the
        // grant to files created later.
        if (!await Step("grant " + account + " the engine directory", "icacls", [layout.DataRoot, "/grant", account + ":(OI)(CI)F", "/T", "/Q"]).ConfigureAwait(false))
        {
            return 1;
        }

        // The file is deleted in the finally block whatever schtasks returns, and the fixed name
        // means a second run overwrites it.
        string xmlPath = Path.Combine(Path.GetTempPath(), "boxcar-engine-task.xml");
        // Encoding.Unicode writes UTF-16 with a byte-order mark, the encoding Task Scheduler XML
        // is normally read as.
        await File.WriteAllTextAsync(xmlPath, WindowsEngineService.BuildTaskXml(engined, account), Encoding.Unicode).ConfigureAwait(false);
        try
        {
            Console.WriteLine("The engine runs as " + account + " whether or not anyone is signed in,");
            Console.WriteLine("so Task Scheduler needs that account's password (stored by Windows, not by BoxCar).");
            // "/rp *" makes schtasks ask for the password itself, so it never appears in the
            // argument list; /f replaces any task with that name.
            if (RunInteractive("schtasks", ["/create", "/tn", WindowsEngineService.TaskName, "/xml", xmlPath, "/ru", account, "/rp", "*", "/f"]) != 0)
            {
                Console.Error.WriteLine("engined: could not register the scheduled task");
                return 1;
            }
        }
        finally
        {
            File.Delete(xmlPath);
        }

        // The marker records the run-as account, so a later uninstall or status can tell which
        // account owns the engine.
        await WriteMarkerAsync(layout, account).ConfigureAwait(false);

        // Starting now, not at next boot, is the point of finishing the install.
        return await Step("start the engine", "schtasks", ["/run", "/tn", WindowsEngineService.TaskName]).ConfigureAwait(false) ? 0 : 1;
    }

    private static async Task<int> InstallLinuxAsync(CommandLine options)
    {
        // Nothing to write: dockerd is already one unit. enable also starts it now.
        if (!await Step("enable docker at boot", "systemctl", ["enable", "--now", "docker.service"]).ConfigureAwait(false))
        {
            Console.Error.WriteLine("engined: install Docker Engine from your distribution first (e.g. apt install docker.io)");
            return 1;
        }

        string? user = options.Get("--user") ?? InvokingUser();
        // usermod -aG appends; without -a the user would be dropped from every other supplementary
        // group. A failure here is reported by Step but does not fail the install.
        if (user != null && await Step("add " + user + " to docker", "usermod", ["-aG", "docker", user]).ConfigureAwait(false))
        {
            Console.WriteLine(user + " must sign out and back in once for the docker group to apply.");
        }

        Console.WriteLine("dockerd now starts at boot and keeps serving containers with nobody logged in.");
        return 0;
    }

    /// <summary>Unregisters the service. --purge also deletes the data (images, volumes).</summary>
    public static async Task<int> UninstallAsync(CommandLine options)
    {
        if (!Environment.IsPrivilegedProcess)
        {
            Console.Error.WriteLine("engined: uninstall needs root / Administrator");
            return 1;
        }

        if (OperatingSystem.IsLinux())
        {
            // Nothing of ours is registered; pointing at the right command beats a no-op that
            // reports success.
            Console.WriteLine("On Linux the engine is your distribution's dockerd; BoxCar leaves it installed.");
            Console.WriteLine("To stop it starting at boot: sudo systemctl disable docker.service");
            return 0;
        }

        var layout = EngineLayout.Machine;
        if (OperatingSystem.IsMacOS())
        {
            // Results are ignored, so uninstalling something that was never installed still
            // succeeds.
            await Run("launchctl", ["bootout", "system/" + MacEngineService.Label]).ConfigureAwait(false);
            File.Delete(MacEngineService.PlistPath);
        }
        else
        {
            await Run("schtasks", ["/end", "/tn", WindowsEngineService.TaskName]).ConfigureAwait(false);
            await Run("schtasks", ["/delete", "/tn", WindowsEngineService.TaskName, "/f"]).ConfigureAwait(false);
        }

        // File.Delete does nothing when the file is absent, so a repeat uninstall does not throw.
        File.Delete(layout.ServiceMarkerFile);

        if (options.Has("--purge"))
        {
            if (Directory.Exists(layout.VmDir))
            {
                // Deleting VmDir needs the engine stopped first, which is why the service is taken
                // down above.
                Directory.Delete(layout.VmDir, recursive: true);
            }

            Console.WriteLine("Deleted " + layout.VmDir + ".");
            if (OperatingSystem.IsWindows())
            {
                Console.WriteLine("The engine distro stays registered to the account it ran as: wsl --unregister boxcar-engine");
            }
        }

        Console.WriteLine("Uninstalled. BoxCar will run its own per-user engine again at next launch.");
        return 0;
    }

    /// <summary>A three-line report, then an exit code, so scripts and bug reports can both use it.</summary>
    public static async Task<int> StatusAsync()
    {
        var layout = EngineLayout.Machine;
        bool registered;
        if (OperatingSystem.IsLinux())
        {
            // On Linux "installed" means the distribution unit is enabled, since no marker is
            // written there.
            registered = (await Run("systemctl", ["is-enabled", "docker.service"]).ConfigureAwait(false)).Success;
        }
        else
        {
            registered = File.Exists(layout.ServiceMarkerFile);
        }

        Console.WriteLine("service:  " + (registered ? "installed" : "not installed"));
        Console.WriteLine($"endpoint: {layout.DockerHost}");

        using var backend = new DockerDotNetBackend(layout.DockerHost);
        // Without this five-second cap a stopped engine could hold status for the client's own
        // timeout.
        using var cap = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        bool answering;
        try
        {
            answering = await backend.PingAsync(cap.Token).ConfigureAwait(false);
        }
        catch
        {
            answering = false;
        }

        Console.WriteLine("engine:   " + (answering ? "answering" : "not answering"));
        // Exit 0 only when registered and answering together, so scripts can test one code.
        return registered && answering ? 0 : 1;
    }

    /// <summary>
    /// Who joins the group: under sudo that is the person who asked for install, never root;
    /// on Windows it is the account running this process.
    /// </summary>
    private static string? InvokingUser()
    {
        if (OperatingSystem.IsWindows())
        {
            return Environment.UserDomainName + "\\" + Environment.UserName;
        }

        string? sudoUser = Environment.GetEnvironmentVariable("SUDO_USER");
        // An empty or root SUDO_USER yields null, so root is never added to the group.
        return sudoUser is { Length: > 0 } && sudoUser != "root" ? sudoUser : null;
    }

    private static async Task WriteMarkerAsync(EngineLayout layout, string account)
    {
        string marker = JsonSerializer.Serialize(new
        {
            installedAtUtc = DateTimeOffset.UtcNow,
            account,
            endpoint = layout.DockerHost.ToString()
        }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(layout.ServiceMarkerFile, marker).ConfigureAwait(false);
    }

    private static Task<CommandResult> Run(string file, string[] args)
        => CommandRunner.RunAsync(file, args, StepTimeout);

    /// <summary>
    /// One setup step, reported as an "ok" line or as the failing command with its exit code
    /// and output — these lines are part of what install explains to the user.
    /// </summary>
    private static async Task<bool> Step(string what, string file, string[] args)
    {
        CommandResult result = await Run(file, args).ConfigureAwait(false);
        if (!result.Success)
        {
            Console.Error.WriteLine($"  !!  {what}: {file} exited {result.ExitCode}");
            string output = result.Output.Trim();
            // Blank output is skipped so a failure shows no empty indented line.
            if (output.Length > 0)
            {
                Console.Error.WriteLine("      " + output);
            }

            return false;
        }

        Console.WriteLine("  ok  " + what);
        return true;
    }

    /// <summary>
    /// Runs with the console inherited: schtasks' password prompt must reach the user.
    /// CommandRunner captures its children, which would turn that prompt into a hang.
    /// </summary>
    private static int RunInteractive(string file, string[] args)
    {
        // UseShellExecute false is needed for ArgumentList, and nothing is redirected, so the
        // child shares this console.
        var psi = new ProcessStartInfo(file) { UseShellExecute = false };
        foreach (string arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        using Process? process = Process.Start(psi);
        if (process == null)
        {
            // -1 stands for "could not start" and is handled like any non-zero exit.
            return -1;
        }

        process.WaitForExit();
        return process.ExitCode;
    }
}
