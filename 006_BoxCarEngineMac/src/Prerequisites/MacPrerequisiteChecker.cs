using BoxCar.Core;
using BoxCar.Core.Prerequisites;

namespace BoxCar.Engine.Mac.Prerequisites;

/// <summary>
/// The macOS inventory: the Docker engine, the docker CLI and, when this process owns an
/// engine, Rosetta for Intel images.
/// </summary>
public sealed class MacPrerequisiteChecker : IPrerequisiteChecker
{
    public const string EngineId = "mac-engine";
    public const string DockerCliId = "docker-cli";
    public const string RosettaId = "mac-rosetta";

    /// <summary>
    /// Shown to the user to run by hand; this class never runs it.
    /// </summary>
    public const string RosettaInstallCommand = "softwareupdate --install-rosetta --agree-to-license";

    /// <summary>
    /// Used only in the message shown when the host cannot run the bundled engine.
    /// </summary>
    public const int MinimumMacOsMajor = 13;

    private readonly MacEngineFacts _facts;

    private readonly DockerEndpoint? _endpoint;

    /// <summary>
    /// BOXCAR_VM set to "0" withdraws the request for the bundled engine, but only when it is not
    /// already active; bundledEngineActive true keeps it requested whatever the variable says.
    /// </summary>
    public MacPrerequisiteChecker(bool bundledEngineActive, DockerEndpoint? endpoint, bool serviceAttached = false, bool bundledRequested = true)
        : this(new MacEngineFacts(
            bundledEngineActive || (bundledRequested && Environment.GetEnvironmentVariable("BOXCAR_VM") != "0"),
            Vm.VfkitEngineHost.IsHostSupported,
            Vm.VfkitEngineHost.AreAssetsPresent,
            serviceAttached,
            Vm.VfkitEngineHost.IsRosettaInstalled),
            endpoint)
    {
    }

    /// <summary>
    /// Takes the facts ready-made so tests can supply any combination without probing the host.
    /// </summary>
    internal MacPrerequisiteChecker(MacEngineFacts facts, DockerEndpoint? endpoint)
    {
        _facts = facts;
        _endpoint = endpoint;
    }

    /// <summary>
    /// Reflects BundledActive, so a requested engine whose files are missing is shown as external.
    /// </summary>
    public string PlatformName => _facts.BundledActive ? "macOS (bundled vfkit engine)" : "macOS (external engine)";

    /// <summary>
    /// Probes the endpoint's socket, if it has one, and builds the inventory from the result.
    ///
    /// A socket path that exists is not proof of a running engine: a daemon that was stopped
    /// without cleaning up leaves its socket file behind, and a connect to it is refused. Only
    /// the probe tells the states apart. An endpoint without a socket path is taken as reachable;
    /// no endpoint at all is taken as absent.
    /// </summary>
    public async Task<PrerequisiteReport> ProbeAsync(CancellationToken ct = default)
    {
        // Off macOS the report has no items, so callers see nothing to check or install.
        if (!OperatingSystem.IsMacOS()) return PrerequisiteReport.Empty;

        // Only an endpoint with a socket path is probed; a null endpoint becomes Missing and one
        // without a socket becomes Reachable, without any I/O.
        var reachability = _endpoint?.SocketPath is { } socket
            ? await DockerSocketProbe.ProbeAsync(socket, ct).ConfigureAwait(false)
            : _endpoint is null
                ? SocketReachability.Missing
                : SocketReachability.Reachable;

        // The CLI counts as bundled when a docker file sits next to the app, and as linked when
        // one exists in the CLI bin directory.
        return Describe(
            _facts,
            _endpoint,
            reachability,
            cliBundled: File.Exists(Path.Combine(AppContext.BaseDirectory, "docker")),
            cliLinked: File.Exists(Path.Combine(AppPaths.MacCliBinDir, "docker")),
            cliOnPath: CommandRunner.IsOnPath("docker"));
    }

    /// <summary>
    /// The inventory, as a pure function of what is already known, so every combination can be
    /// exercised without a Mac, without the bundled engine files and without installing anything.
    /// </summary>
    internal static PrerequisiteReport Describe(
        MacEngineFacts facts,
        DockerEndpoint? endpoint,
        SocketReachability reachability,
        bool cliBundled,
        bool cliLinked,
        bool cliOnPath)
    {
        // Items keep a fixed order: engine, then CLI, then Rosetta when present.
        List<Prerequisite> items =
        [
            DescribeEngine(facts, endpoint, reachability),
            DescribeDockerCli(cliBundled, cliLinked, cliOnPath),
        ];
        // Rosetta is listed only when this process owns an engine, because only then does its
        // absence decide whether amd64 images run.
        if (facts.OwnsEngine) items.Add(DescribeRosetta(facts.RosettaInstalled));

        return new PrerequisiteReport(items);
    }

    // Without Rosetta, images built only for linux/amd64 cannot run; arm64 images are unaffected.
    // It stays a warning: the bundled engine works without it.
    private static Prerequisite DescribeRosetta(bool installed)
        => new()
        {
            Id = RosettaId,
            Title = "Intel (x86-64) images",
            Importance = PrerequisiteImportance.Recommended,
            State = installed ? PrerequisiteState.Satisfied : PrerequisiteState.Missing,
            Detail = installed
                ? "Rosetta is installed, so linux/amd64 images run"
                : "Rosetta is not installed, so images built only for linux/amd64 (SQL Server, for one) stop with "
                    + "\"exec format error\". Install it with the command below, then restart the engine. "
                    + "Images built for arm64 are unaffected.",
            ManualCommand = installed ? null : RosettaInstallCommand,
            HelpUrl = installed ? null : "https://support.apple.com/102527",
        };

    /// <summary>
    /// Every path starts from Required and Missing; only the startable-but-stopped and "BoxCar
    /// engine could run here" arms lower the importance to Recommended.
    /// </summary>
    private static Prerequisite DescribeEngine(MacEngineFacts facts, DockerEndpoint? endpoint, SocketReachability reachability)
    {
        var item = new Prerequisite
        {
            Id = EngineId,
            Title = facts.BundledActive ? "Bundled engine" : "Docker engine",
            Importance = PrerequisiteImportance.Required,
            State = PrerequisiteState.Missing,
        };

        // The service check comes before the bundled check, so an attached service is described by
        // its own reachability even when the bundled engine also counts as active.
        if (facts.ServiceAttached) return DescribeServiceEngine(item, reachability);

        if (facts.BundledActive)
            return item with
            {
                State = PrerequisiteState.Satisfied,
                Detail = "vfkit, gvproxy and the guest image all shipped with this install",
            };

        // This must stay ahead of the missing-files case below. With the engine files missing but
        // another engine answering, the user still has a working engine, and the missing files are
        // only mentioned.
        if (facts.BundledRequested && !facts.AssetsPresent && facts.HostSupported && reachability == SocketReachability.Reachable && endpoint is not null)
            return item with
            {
                State = PrerequisiteState.Satisfied,
                Detail = $"BoxCar's engine files are missing from this install, so it is using {ProductName(endpoint)} "
                       + $"({endpoint.Description}). Reinstall BoxCar to get its own engine back.",
            };

        if (facts.BundledRequested && !facts.AssetsPresent && facts.HostSupported)
            return item with
            {
                State = PrerequisiteState.Missing,
                Detail = "BoxCar's engine files are missing from this install (vfkit, gvproxy, the kernel or the "
                        + "guest image). Reinstall BoxCar to restore them.",
            };

        // A host that cannot run the bundled engine is named, so the user knows why it is not offered.
        var gate = facts.BundledRequested && !facts.HostSupported
            ? $" BoxCar's own engine needs macOS {MinimumMacOsMajor} or newer on Apple silicon, "
              + "so it cannot run here."
            : "";

        // Arm order matters: a Refused or Missing endpoint that BoxCar can start is caught as a
        // warning before the plain Refused arm, and the "nothing found" arms run only after every
        // socket state has been tried.
        return reachability switch
        {
            SocketReachability.Reachable => item with
            {
                State = PrerequisiteState.Satisfied,
                Detail = "attached to " + endpoint!.Description,
            },

            // An engine that is installed but stopped, and that BoxCar knows how to start,
            // is only a warning: BoxCar starts it itself.
            SocketReachability.Refused or SocketReachability.Missing when endpoint is not null && CanStart(endpoint) && IsStoppedNotGone(endpoint, reachability) => item with
            {
                Importance = PrerequisiteImportance.Recommended,
                Detail = ProductName(endpoint) + " is installed but not running — BoxCar will start it.",
            },

            SocketReachability.Refused => item with
            {
                Detail = endpoint!.Description + " is installed but not running — start it, and BoxCar will attach.",
            },

            // A socket that is present but unusable for this account. Saying so beats both
            // "not found" and "not running", which would each be wrong.
            SocketReachability.PermissionDenied => item with
            {
                Detail = endpoint!.Description + "'s socket refuses this account.",
            },

            // Nothing was found, but BoxCar's own engine could run here.
            _ when facts is not null && facts.HostSupported && facts.AssetsPresent => item with
            {
                Importance = PrerequisiteImportance.Recommended,
                Detail = "The engine chosen in Settings was not found. Choose \"BoxCar engine\" "
                         + "under Engine in Settings to use BoxCar's own.",
            },

            _ => item with
            {
                State = PrerequisiteState.Missing,
                Detail = "No Docker engine was found on this Mac." + gate
                         + " BoxCar works alongside a Docker engine that is already running here.",
            },
        };
    }

    /// <summary>
    /// A refused connect always counts as stopped. An absent socket counts only when the locator
    /// still reports the socket path as belonging to an installed engine, so an engine that was
    /// removed is not offered a start.
    /// </summary>
    private static bool IsStoppedNotGone(DockerEndpoint endpoint, SocketReachability reachability)
        => reachability == SocketReachability.Refused ||
           (endpoint.SocketPath is { } socket && DockerEndpointLocator.IsInstalled(socket));

    /// <summary>
    /// Startable means the identified product has a macOS start command for this URI.
    /// </summary>
    private static bool CanStart(DockerEndpoint endpoint) =>
        EngineProducts.StartCommand(EngineProducts.Identify(endpoint.Uri), endpoint.Uri, EngineLayout.Os.Mac) is not null;

    private static string ProductName(DockerEndpoint endpoint) =>
        EngineProducts.DisplayName(EngineProducts.Identify(endpoint.Uri));

    // An attached service is either answering, refusing this account, or not answering yet,
    // and each needs different words; for none of them is the answer "install Docker Desktop".
    // The command is printed with the account name already substituted, so the reader has no
    // placeholder to fill in.
    private static Prerequisite DescribeServiceEngine(Prerequisite item, SocketReachability reachability)
        => reachability switch
        {
            SocketReachability.PermissionDenied => item with
            {
                Title = "Engine service",
                State = PrerequisiteState.Missing,
                Detail = "This account is not in the 'boxcar' group, which the engine service admits. "
                         + "An administrator runs `sudo BoxCar.Engined install --user "
                         + System.Environment.UserName + "`; then sign out and back in.",
            },
            SocketReachability.Reachable => item with
            {
                Title = "Engine service",
                State = PrerequisiteState.Satisfied,
                Detail = "attached to the BoxCar engine service",
            },
            _ => item with
            {
                Title = "Engine service",
                Importance = PrerequisiteImportance.Recommended,
                Detail = "The BoxCar engine service is not answering yet — it may still be booting. "
                         + "If it stays down: sudo launchctl kickstart system/com.zalreno.boxcar.engine",
            },
        };

    /// <summary>
    /// Only a bundled CLI that is neither linked nor on PATH is unmet, and only that case offers an
    /// install.
    /// </summary>
    private static Prerequisite DescribeDockerCli(bool bundled, bool linked, bool onPath)
    {
        // Nothing bundled (a dev checkout) is not this machine's problem.
        bool satisfied = !bundled || linked || onPath;
        // The satisfied detail prefers "linked" over "on PATH", since a link also puts docker on
        // PATH for new terminals.
        return new Prerequisite
        {
            Id = DockerCliId,
            Title = "docker CLI",
            Importance = PrerequisiteImportance.Recommended,
            State = satisfied ? PrerequisiteState.Satisfied : PrerequisiteState.Missing,
            Detail = satisfied
                ? linked ? "bundled CLI linked into " + AppPaths.MacCliBinDir
                : onPath ? "docker is on PATH" : "no bundled CLI in this build"
                : "BoxCar ships docker, compose and buildx but has not put them on your PATH yet. Compose "
                       + "projects, the Terminal tab and exec all shell out to them.",
            CanInstall = !satisfied,
        };
    }

    public Task<PrerequisiteInstallOutcome> InstallAsync(
        IReadOnlyList<Prerequisite> items,
        IProgress<string>? log = null,
        CancellationToken ct = default)
    {
        // Off macOS the outcome reports failure with a reason, and nothing is touched.
        if (!OperatingSystem.IsMacOS()) return Task.FromResult(new PrerequisiteInstallOutcome(false, false, "macOS only", null));

        // Only an item with the CLI id that is still marked installable triggers work; anything
        // else returns Nothing.
        bool cliRequested = items.Any(i => i.Id == DockerCliId && i.CanInstall);
        if (!cliRequested) return Task.FromResult(PrerequisiteInstallOutcome.Nothing);

        log?.Report("linking the bundled docker CLI onto your PATH…");
        Vm.CliToolInstaller.Ensure();
        // Success is judged by the shim file existing afterwards, not by anything Ensure reports,
        // so a link that was already in place also counts as linked.
        bool linked = File.Exists(Path.Combine(AppPaths.MacCliBinDir, "docker"));
        log?.Report(linked
            ? "linked into " + AppPaths.MacCliBinDir + " — open a new terminal to pick it up"
            : "could not write the CLI shims; BoxCar's own views are unaffected");

        // The follow-up note is set only on success, because a shell that is already open keeps
        // its old PATH.
        return Task.FromResult(new PrerequisiteInstallOutcome(
            linked,
            false,
            linked ? "docker CLI linked." : "Could not link the docker CLI.",
            linked ? "Open a new terminal window to pick up the new PATH." : null));
    }
}
