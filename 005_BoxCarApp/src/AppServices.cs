/*
 * Builds and owns the services the app shares: settings, Docker backend and endpoint, engine host,
 * container store, licensing, secrets, git services and the setup coordinator. The selected engine
 * kind picks the engine host, and the OS plus that kind pick the prerequisite checker. Callers
 * start the store and license revalidation with StartBackground, start the engine with
 * StartEngineAsync once setup allows it, and call Dispose at shutdown. For the bundled macOS
 * engine, port forwarding is reconciled both when the container list changes and when the engine
 * reaches Running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BoxCar.Core;
using BoxCar.Core.Backends;
using BoxCar.Core.Git;
using BoxCar.Core.Git.Providers;
using BoxCar.Core.Licensing;
using BoxCar.Core.Prerequisites;
using BoxCar.Core.Secrets;
using BoxCar.Core.Services;
using DynamicData;
using BoxCar.Engine.Mac.Prerequisites;
using BoxCar.Engine.Mac.Vm;
using BoxCar.Engine.Windows.Prerequisites;
using BoxCar.Engine.Windows.Wsl;

namespace BoxCar.App;

public sealed class AppServices : IDisposable
{
    public SettingsStore Settings { get; init; }
    public ILicenseService License { get; init; }
    public GitRepoService GitRepos { get; }
    public ISecretStore Secrets { get; }
    public GitProviderService GitProviders { get; }
    public IDockerBackend Backend { get; }
    public IEngineHost Engine { get; }
    public DockerStore Store { get; }
    public SetupCoordinator Setup { get; }
    public bool IsMockMode { get; }
    public bool AgentsEnabled { get; init; }

    public DockerEndpoint? Endpoint { get; }

    public EngineSelectionResult Selection { get; }

    public string? LaunchEngineChoice { get; }

    /// <summary>
    /// App uses this to avoid stopping an engine it does not own when quitting.
    /// </summary>
    public bool IsExternalEngine => Selection.Kind == EngineKind.External;

    public AppServices()
    {
        Settings = new SettingsStore();
        // The engine and backend are chosen exactly as every other BoxCar program chooses them.
        var headless = HeadlessBackend.Create(Settings.Current, DiscoveryHost.Current, EngineLayout.IsSystemServiceInstalled);
        Backend = headless.Backend;
        Endpoint = headless.Endpoint;
        IsMockMode = headless.IsMock;
        Selection = new EngineSelectionResult(headless.Kind, headless.Endpoint);
        // An empty stored choice becomes null.
        LaunchEngineChoice = Settings.Current.EngineChoice.Length > 0 ? Settings.Current.EngineChoice : null;
        // Mock, Service and Bundled on macOS or Windows get their own hosts. Every other case,
        // including External and Bundled on any other OS, falls to ExternalEngineHost. The Service
        // branch expects Endpoint to be set.
        Engine = Selection.Kind switch
        {
            EngineKind.Mock => new NullEngineHost(),
            EngineKind.Service => new ServiceEngineHost(
                ct => Backend.PingAsync(ct), Endpoint!.Description, ServiceEngineHost.StartHintForCurrentOs()),
            EngineKind.Bundled when OperatingSystem.IsMacOS() => new VfkitEngineHost(null, Settings.Reload),
            EngineKind.Bundled when OperatingSystem.IsWindows() => new WslEngineHost(settings: Settings.Reload),
            _ => new ExternalEngineHost(Endpoint),
        };
        Store = new DockerStore(Backend, new StateCache());
        License = new LicenseService(new LicenseStateStore(), new PolarClient());
        Secrets = new FileSecretStore();
        GitRepos = new GitRepoService();
        GitProviders = new GitProviderService(Settings, Secrets);
        Setup = new SetupCoordinator(BuildPrerequisiteChecker());
        AgentsEnabled = FeatureFlags.Agents;

        // The bundled macOS engine publishes container ports through gvproxy, kept in step with
        // the containers and with each engine start.
        if (Engine is VfkitEngineHost vfkit)
        {
            _portForwarder = new GvproxyPortForwarder(vfkit.GvproxyApiSocketPath, VfkitEngineHost.GuestIp);
            _portForwardSubscription = Store.Containers.Connect().ToCollection().Subscribe(OnContainersChanged);
            Engine.StatusChanged += OnEngineStatusChanged;
        }
    }

    /// <summary>
    /// Always true on Windows, true on macOS only when the VM tooling is available, and false
    /// elsewhere.
    /// </summary>
    public static bool BundledEngineAvailable() =>
        OperatingSystem.IsWindows()
        || (OperatingSystem.IsMacOS() && VfkitEngineHost.IsAvailable());

    public string? ExecFormatAdviceFor(string? text)
    {
        // Returns null unless the text matches. A manual command is attached only when the Rosetta
        // report item exists and is not satisfied.
        if (!ExecFormatAdvice.Matches(text)) return null;
        var rosetta = Setup.Report.Items.FirstOrDefault(i => i.Id == "mac-rosetta");
        var fix = rosetta is { IsSatisfied: false } ? rosetta.ManualCommand : null;
        return ExecFormatAdvice.For(text, fix);
    }

    private readonly GvproxyPortForwarder? _portForwarder;
    private readonly IDisposable? _portForwardSubscription;

    /// <summary>
    /// The order matters. Mock wins first, and an external engine on Windows is caught before the
    /// general Windows checker.
    /// </summary>
    private IPrerequisiteChecker BuildPrerequisiteChecker()
    {
        if (IsMockMode)
            return new NullPrerequisiteChecker();
        if (IsExternalEngine && OperatingSystem.IsWindows())
            return new ExternalEnginePrerequisiteChecker(Endpoint);
        if (OperatingSystem.IsWindows())
            return new WindowsPrerequisiteChecker();
        if (OperatingSystem.IsMacOS())
            return new MacPrerequisiteChecker(
                Selection.Kind == EngineKind.Bundled,
                Endpoint,
                Selection.Kind == EngineKind.Service,
                EngineSelection.Effective(Settings.Current) == "bundled");
        if (OperatingSystem.IsLinux())
            return new LinuxPrerequisiteChecker(Endpoint);
        return new NullPrerequisiteChecker();
    }

    public void StartBackground()
    {
        Store.Start();
        License.StartPeriodicRevalidation();
    }

    public async Task StartEngineAsync()
    {
        // With lazy start set, nothing is started here.
        if (Settings.Current.LazyEngineStart) return;
        try
        {
            await Engine.StartAsync().ConfigureAwait(false);
            if (OperatingSystem.IsWindows()
                && Selection.Kind is EngineKind.Bundled or EngineKind.Service)
            {
                await BoxCar.Engine.Windows.ContextRegistrar.EnsureRegisteredAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Reported on stderr, and recorded in startup.log with the startup milestones when
            // startup tracing is on.
            Console.Error.WriteLine($"engine start failed: {ex.Message}");
            // The failure is not rethrown, so the caller's await completes normally even when the
            // engine did not start.
            StartupTrace.Mark($"engine_start_failed ({ex.GetType().Name}: {ex.Message})");
        }
    }

    public void Dispose()
    {
        // The subscription is released first, so no container change can call into the forwarder
        // after it is disposed.
        _portForwardSubscription?.Dispose();
        _portForwarder?.Dispose();
        Store.Dispose();
        Backend.Dispose();
        Engine.Dispose();
        License.Dispose();
        GitProviders.Dispose();
    }

    /// <summary>
    /// Only subscribed when the forwarder exists, so the null-forgiving access holds. The reconcile
    /// runs without being awaited.
    /// </summary>
    private void OnContainersChanged(IReadOnlyCollection<Core.Models.ContainerInfo> items) =>
        _ = _portForwarder!.ReconcileAsync(items.ToArray());

    private void OnEngineStatusChanged(object? _, Core.Models.EngineStatus status)
    {
        // Only a change to Running re-applies forwarding for the current containers; every other
        // status is ignored.
        if (status != Core.Models.EngineStatus.Running || _portForwarder is null) return;
        _ = _portForwarder.ReconcileAsync(Store.Containers.Items.ToArray());
    }
}
