using BoxCar.Core.Ai;

namespace BoxCar.Core.Prerequisites;

/// <summary>
/// Prerequisite checking for native Linux.
///
/// <para>Presence of the engine is inferred from the socket answering, not from a docker binary
/// being on PATH. Root changes are made through <c>pkexec</c>.</para>
/// </summary>
public sealed class LinuxPrerequisiteChecker(DockerEndpoint? endpoint) : IPrerequisiteChecker
{
    public const string DockerEngineId = "docker-engine";
    public const string SocketAccessId = "docker-socket-access";
    public const string DockerCliId = "docker-cli";
    private const string DockerGroup = "docker";
    private const string DocsUrl = "https://docs.docker.com/engine/install/";

    /// <summary>
    /// With no endpoint, the standard system socket path is assumed.
    /// </summary>
    readonly string _socketPath = endpoint?.SocketPath ?? "/var/run/docker.sock";

    /// <summary>
    /// Only a local Unix socket can be probed as a file. Other endpoints get an empty report here.
    /// </summary>
    bool TargetsLocalSocket => endpoint is null || endpoint.IsUnixSocket;

    public string PlatformName => "Linux (system dockerd)";

    public async Task<PrerequisiteReport> ProbeAsync(CancellationToken ct = default)
    {
        if (!OperatingSystem.IsLinux() || !TargetsLocalSocket)
            return PrerequisiteReport.Empty;

        string socket = _socketPath;
        var reachability = await DockerSocketProbe.ProbeAsync(_socketPath, ct).ConfigureAwait(false);

        return Describe(
            socket,
            reachability,
            LinuxPackageManager.Detect(),
            CommandRunner.IsOnPath("pkexec"),
            CommandRunner.IsOnPath(DockerGroup),
            System.Environment.UserName);
    }

    /// <summary>
    /// Pure and internal so that each reachability state can become a report without a live system.
    /// Items always come out in the order engine, socket access, CLI.
    /// </summary>
    internal static PrerequisiteReport Describe(
        string socketPath, SocketReachability reachability,
        LinuxPackageManager? packageManager, bool canElevate, bool dockerCliOnPath, string userName)
    {
        return new([
            DescribeEngine(socketPath, reachability, packageManager, canElevate),
            DescribeSocketAccess(socketPath, reachability, canElevate, userName),
            DescribeCli(dockerCliOnPath),
        ]);
    }

    static Prerequisite DescribeEngine(
        string socketPath, SocketReachability reachability, LinuxPackageManager? packageManager, bool canElevate)
    {
        // Base item for the not-found case. Each switch arm derives from it with a
        // with-expression, so any field it does not override keeps these values.
        Prerequisite missing = new()
        {
            Id = DockerEngineId,
            Title = "Docker engine",
            Importance = PrerequisiteImportance.Required,
            State = PrerequisiteState.Missing,
            HelpUrl = DocsUrl,
            ManualCommand = packageManager?.InstallCommand,
            CanInstall = packageManager is not null && canElevate,
            NeedsElevation = true,
        };

        return reachability switch
        {
            // Permission denied still counts as a service BEING there — it is group membership that
            // is in the way, which is a different (installable) fix.
            SocketReachability.PermissionDenied or SocketReachability.Reachable => missing with
            {
                State = PrerequisiteState.Satisfied,
                Detail = $"answering on {socketPath}",
                CanInstall = false,
                NeedsElevation = false
            },
            SocketReachability.Refused => missing with
            {
                // The socket file exists; nothing is behind it. That is a stopped service.
                Detail = $"{socketPath} exists but nothing is listening — the docker service is installed but stopped. BoxCar can start and enable it.",
                ManualCommand = "sudo systemctl enable --now docker",
                CanInstall = canElevate,
            },
            _ => missing with
            {
                Detail = packageManager is null
                    ? "No Docker engine found, and BoxCar does not recognise this distro's package manager. Install Docker (or Podman's socket) and start BoxCar again."
                    : canElevate
                        ? $"No Docker engine found. BoxCar can install it with {packageManager.Name}."
                        // No pkexec at all: the honest answer is the exact commands to run, which is
                        // exactly what ManualCommand already holds.
                        : "No Docker engine found, and pkexec is not available for BoxCar to install it. Run this yourself:",
            },
        };
    }

    /// <summary>
    /// ManualCommand is set even when access is satisfied. CanInstall is true only when access is
    /// denied and pkexec is on PATH.
    /// </summary>
    static Prerequisite DescribeSocketAccess(string socketPath, SocketReachability reachability, bool canElevate, string user)
    {
        bool denied = reachability == SocketReachability.PermissionDenied;
        return new()
        {
            Id = SocketAccessId,
            Title = "Docker socket access",
            Importance = PrerequisiteImportance.Required,
            State = denied ? PrerequisiteState.Missing : PrerequisiteState.Satisfied,
            Detail = denied
                ? $"{socketPath} refuses this account. Adding {user} to the '{DockerGroup}' group " +
                  "fixes it — you then have to log out and back in for the new group to apply."
                : "the engine socket accepts this account",
            CanInstall = denied && canElevate,
            NeedsElevation = true,
            ManualCommand = $"sudo usermod -aG {DockerGroup} {user}",
        };
    }

    /// <summary>
    /// Recommended, so a missing CLI never blocks the gate.
    /// </summary>
    static Prerequisite DescribeCli(bool present) => new()
    {
        Id = DockerCliId,
        Title = "docker CLI",
        Importance = PrerequisiteImportance.Recommended,
        State = present ? PrerequisiteState.Satisfied : PrerequisiteState.Missing,
        Detail = present
            ? "docker is on PATH"
            : "docker is not on PATH. BoxCar's own views work without it, but compose projects, " +
              "the Terminal tab and exec all shell out to it.",
        HelpUrl = "https://docs.docker.com/engine/install/",
    };

    public async Task<PrerequisiteInstallOutcome> InstallAsync(
        IReadOnlyList<Prerequisite> items, IProgress<string>? log = null, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsLinux())
            return new(Success: false, Summary: "Linux only");

        // Only items flagged CanInstall are acted on. The set also collapses duplicate items.
        var wanted = items.Where(i => i.CanInstall).Select(i => i.Id).ToHashSet();
        if (wanted.Count == 0)
            return PrerequisiteInstallOutcome.Nothing;

        // Checked again here because the items may come from an earlier probe.
        if (!CommandRunner.IsOnPath("pkexec"))
            return new(Success: false, Summary:
                "pkexec is not installed, so BoxCar cannot ask for the root password. Run the " +
                "commands shown above yourself.");

        // Every step goes into one script so the root password is asked for only once.
        List<string> script = [];

        if (wanted.Contains(DockerEngineId))
        {
            // Only install when nothing is there at all. A socket refusing the account (or a
            // stopped service) must not reinstall the package.
            if (await DockerSocketProbe.ProbeAsync(_socketPath, ct).ConfigureAwait(false)
                == SocketReachability.Missing)
            {
                var packageManager = LinuxPackageManager.Detect();
                if (packageManager is not null)
                    script.Add(packageManager.RootScript);
            }
            // Runs even when no package was installed, which covers the stopped-service case. "||
            // true" keeps a failed enable from ending the && chain; the braces keep it from also
            // passing over a failed install before it.
            script.Add("{ systemctl enable --now docker || true; }");
        }

        if (wanted.Contains(SocketAccessId))
        {
            // getent rather than grep: NIS/ldap groups are not in /etc/group and grep would miss them.
            script.Add($"getent group {DockerGroup} >/dev/null || groupadd {DockerGroup}");
            // The user name is quoted because it is spliced into a shell command run as root.
            script.Add($"usermod -aG {DockerGroup} {ShellQuote.Posix(System.Environment.UserName)}");
        }

        // Empty when none of the wanted ids is the engine or socket access.
        if (script.Count == 0)
            return PrerequisiteInstallOutcome.Nothing;

        // With &&, the first failing step stops the rest. For example, a failed package install
        // means usermod never runs.
        string joined = string.Join(" && ", script);
        log?.Report("running as root: " + joined);

        // Fifteen minutes leaves room for a package download and install.
        var result = await CommandRunner.RunAsync(
            "pkexec",
            ["/bin/sh", "-c", joined],
            TimeSpan.FromMinutes(15),
            ct: ct).ConfigureAwait(false);

        foreach (string line in result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            log?.Report(line.TrimEnd());

        if (!result.Success)
        {
            // DidNotRun separates a cancelled or unavailable prompt from a script that ran and
            // failed.
            string why = result.DidNotRun
                ? "The root password prompt was cancelled or unavailable — nothing was changed."
                : $"Installation failed (exit {result.ExitCode}). The output above says why.";
            return new(Success: false, Summary: why);
        }

        // New group membership applies only to new login sessions, so a restart is reported only
        // when socket access was requested.
        bool restart = wanted.Contains(SocketAccessId);
        return new(
            Success: true,
            RestartRequired: restart,
            Summary: "Docker set up.",
            RestartInstruction: restart
                ? "Log out and back in so your new 'docker' group membership applies."
                : null);
    }
}

/// <summary>The distro's package manager and the one root script that installs the engine.</summary>
public sealed record LinuxPackageManager(string Name, string RootScript, string InstallCommand)
{
    /// <remarks>
    /// `moby-engine` is Fedora's name for the upstream build and provides the `docker` command.
    /// Each entry is one script so that the root prompt appears only once.
    /// </remarks>
    static readonly LinuxPackageManager[] Known =
    [
        new("apt",    "export DEBIAN_FRONTEND=noninteractive; apt-get update && apt-get install -y docker.io",
                      "sudo apt-get install -y docker.io"),
        new("dnf",    "dnf install -y moby-engine",
                      "sudo dnf install -y moby-engine"),
        new("zypper", "zypper --non-interactive install docker",
                      "sudo zypper install docker"),
        new("pacman", "pacman -Sy --noconfirm docker",
                      "sudo pacman -S docker"),
    ];

    /// <summary>
    /// The first match in Known wins when several managers are present. apt is detected through the
    /// apt-get executable.
    /// </summary>
    public static LinuxPackageManager? Detect() =>
        Known.FirstOrDefault(m => CommandRunner.IsOnPath(ExecutableOf(m.Name)));

    static string ExecutableOf(string name) => name == "apt" ? "apt-get" : name;
}
