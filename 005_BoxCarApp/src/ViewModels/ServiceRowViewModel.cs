/*
 * Backs one row in a list of local dev services: it holds the service's editable host ports, an
 * optional web UI (admin) companion, EULA acceptance and state derived from containers. Apply
 * takes the current container list, sets Exists, IsRunning, AdminExists and AdminRunning, refills
 * the host ports and starts ShowConnectionAsync to fill the connection texts. StartAsync checks
 * the typed ports against each other and against running containers from the containers delegate,
 * then hands off to the injected start delegate and shows its returned text or exception message
 * as Error. State setters raise change notifications for their computed properties and call
 * RefreshAdmin, so flags and port editability follow each change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using BoxCar.Core.Models;
using BoxCar.Core.Operations;
using BoxCar.Core.Services;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

public sealed class ServiceRowViewModel : ViewModelBase
{
    private readonly ServiceOperations _operations;
    /// <summary>
    /// Start delegate: service, a map from container port to host port, EULA acceptance and the
    /// admin host port or null; a null result counts as success, since StartAsync stores it as
    /// Error with null turned into "".
    /// </summary>
    private readonly Func<DevService, IReadOnlyDictionary<int, int>, bool, int?, Task<string?>> _start;
    private readonly Func<DevService, string?> _emulationWarning;
    private readonly Func<IReadOnlyList<ContainerInfo>> _containers;
    private bool _eulaAccepted;
    private bool _isStarting;
    private bool _isRunning;
    private bool _exists;
    private bool _includeAdmin;
    private bool _adminExists;
    private bool _adminRunning;
    private string _error = "";
    private string _connection = "";
    private string _warning = "";
    private string _adminConnection = "";

    public ServiceRowViewModel(
        DevService service,
        ServiceOperations operations,
        Func<DevService, IReadOnlyDictionary<int, int>, bool, int?, Task<string?>> start,
        Func<DevService, string?> emulationWarning,
        Func<IReadOnlyList<ContainerInfo>> containers)
    {
        Service = service;
        _operations = operations;
        _start = start;
        _emulationWarning = emulationWarning;
        _containers = containers;
        // With exactly one port its label is replaced with "Port" through a record copy; every
        // port is editable unless the service has FixedPorts.
        Ports = service.Ports.Select<DevServicePort, ServicePortViewModel>(service.Ports.Count == 1
            ? p => new ServicePortViewModel(p with { Label = "Port" }, !service.FixedPorts)
            : p => new ServicePortViewModel(p, !service.FixedPorts)).ToList();
        // Computed once here; RefreshWarnings recomputes it later.
        _warning = emulationWarning(service) ?? "";
        // The admin port starts non-editable with the admin's default host port; RefreshAdmin sets
        // its real editability at the end of the constructor.
        AdminPort = service.Admin is { } admin
            ? new ServicePortViewModel(new DevServicePort(admin.ContainerPort, admin.Name), false, admin.HostPort)
            : null;

        StartCommand = ReactiveCommand.CreateFromTask(StartAsync);
        OpenLicenseCommand = ReactiveCommand.Create(() =>
            LicensingResources.OpenExternal(service.LicenseUrl));
        OpenEulaCommand = ReactiveCommand.Create(() =>
        {
            if (service.Eula is { } eula) LicensingResources.OpenExternal(eula.Url);
        });
        OpenAdminLicenseCommand = ReactiveCommand.Create(() =>
        {
            if (service.Admin is { } admin) LicensingResources.OpenExternal(admin.LicenseUrl);
        });
        OpenAdminCommand = ReactiveCommand.Create(() =>
        {
            // Does nothing while the admin port text does not parse.
            if (service.Admin is { } admin && AdminPort?.Parsed is { } hostPort)
                LicensingResources.OpenExternal(admin.Url(hostPort));
        });
        // With all flags still false this leaves the service ports editable unless fixed, and the
        // admin port locked until IncludeAdmin is set.
        RefreshAdmin();
    }

    public DevService Service { get; }
    public string Name => Service.Name;
    public string Summary => Service.Summary;
    public string Image => Service.Image;
    public string License => Service.License;
    public string Note => Service.Note ?? "";
    public bool HasNote => Note.Length > 0;
    public IReadOnlyList<ServicePortViewModel> Ports { get; }
    public ReactiveCommand<Unit, Unit> StartCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenLicenseCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenEulaCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenAdminLicenseCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenAdminCommand { get; }

    // --- The service's web UI -------------------------------------------

    public bool HasAdmin => Service.Admin is not null;
    public string AdminName => Service.Admin?.Name ?? "";
    public string AdminLicense => Service.Admin?.License ?? "";
    public string AdminNote => Service.Admin?.Note ?? "";
    public bool HasAdminNote => AdminNote.Length > 0;
    public string AdminText => Service.Admin is { } admin
        ? $"Also run {admin.Name} ({admin.Image}), a web UI for it"
        : "";
    public ServicePortViewModel? AdminPort { get; }

    public bool IncludeAdmin
    {
        get => _includeAdmin;
        set { this.RaiseAndSetIfChanged(ref _includeAdmin, value); RefreshAdmin(); }
    }

    public bool AdminExists
    {
        get => _adminExists;
        private set => this.RaiseAndSetIfChanged(ref _adminExists, value);
    }

    public bool AdminRunning
    {
        get => _adminRunning;
        private set => this.RaiseAndSetIfChanged(ref _adminRunning, value);
    }

    /// <summary>
    /// An admin container that already exists keeps the admin wanted even after Apply clears
    /// IncludeAdmin.
    /// </summary>
    public bool AdminWanted => HasAdmin && (IncludeAdmin || AdminExists);
    public bool ShowAdminOption => HasAdmin && !AdminExists;
    /// <summary>
    /// The null-forgiving Admin is only reached when HasAdmin is true, as &amp;&amp;
    /// short-circuits; an admin that shares the service's network can only be chosen before the
    /// service container exists.
    /// </summary>
    public bool CanChangeAdmin => ShowAdminOption && !IsStarting
        && (!Service.Admin!.SharesNetwork || !Exists);

    public string AdminConnection
    {
        get => _adminConnection;
        private set { this.RaiseAndSetIfChanged(ref _adminConnection, value); this.RaisePropertyChanged(nameof(HasAdminConnection)); }
    }

    public bool HasAdminConnection => AdminConnection.Length > 0;

    /// <summary>
    /// The service runs and its admin is wanted but not running. <c>Start</c>
    /// then adds or starts the admin.
    /// </summary>
    private bool AdminPending => IsRunning && AdminWanted && !AdminRunning;

    private void RefreshAdmin()
    {
        // Every state setter calls this, so the ports' editability and the derived flags follow
        // each change.
        if (AdminPort is not null) AdminPort.CanEdit = CanChangeAdmin && IncludeAdmin;
        // Once a service container exists its ports are set by it, so they lock regardless of
        // running state.
        foreach (var port in Ports) port.CanEdit = !Service.FixedPorts && !Exists && !IsStarting;
        this.RaisePropertyChanged(nameof(AdminWanted));
        this.RaisePropertyChanged(nameof(ShowAdminOption));
        this.RaisePropertyChanged(nameof(CanChangeAdmin));
        this.RaisePropertyChanged(nameof(CanStart));
        this.RaisePropertyChanged(nameof(StartText));
    }

    public bool RequiresEula => Service.Eula is not null;
    public string EulaText => Service.Eula is { } eula ? "I have read and accept the " + eula.Name : "";
    public bool EulaAccepted
    {
        get => _eulaAccepted;
        set { this.RaiseAndSetIfChanged(ref _eulaAccepted, value); this.RaisePropertyChanged(nameof(CanStart)); }
    }

    public bool IsStarting { get => _isStarting; private set { this.RaiseAndSetIfChanged(ref _isStarting, value); this.RaisePropertyChanged(nameof(CanStart)); this.RaisePropertyChanged(nameof(StartText)); this.RaisePropertyChanged(nameof(CanEdit)); this.RaisePropertyChanged(nameof(ProgressStep)); RefreshAdmin(); } }
    public bool IsRunning { get => _isRunning; private set { this.RaiseAndSetIfChanged(ref _isRunning, value); this.RaisePropertyChanged(nameof(CanStart)); this.RaisePropertyChanged(nameof(StartText)); this.RaisePropertyChanged(nameof(StatusText)); this.RaisePropertyChanged(nameof(CanEdit)); this.RaisePropertyChanged(nameof(ShowEula)); RefreshAdmin(); } }
    public bool Exists { get => _exists; private set { this.RaiseAndSetIfChanged(ref _exists, value); this.RaisePropertyChanged(nameof(StartText)); this.RaisePropertyChanged(nameof(StatusText)); RefreshAdmin(); } }
    public bool CanEdit => !IsStarting && !IsRunning;
    public bool ShowEula => RequiresEula && !IsRunning;
    /// <summary>
    /// Example: running, admin ticked but not running gives AdminPending, so Start stays enabled to
    /// bring up only the admin.
    /// </summary>
    public bool CanStart => !IsStarting && (!IsRunning || AdminPending) && (!RequiresEula || EulaAccepted);

    /// <summary>
    /// The button says what it does: "Start" on a service that already exists
    /// but is stopped, "Add and start" on one that does not, "Add" or "Start"
    /// with the web UI's name when only the web UI is still to come.
    /// </summary>
    public string StartText => IsStarting ? "Starting…"
        : IsRunning ? AdminPending ? AdminExists ? "Start " + AdminName : "Add " + AdminName : "Running"
        : Exists ? "Start" : "Add and start";
    /// <summary>
    /// Three cases: service exists and admin needs nothing new, only a start; service exists but
    /// admin container is missing, the admin image is pulled; no service container, the service
    /// image is pulled.
    /// </summary>
    public string ProgressStep => IsStarting ? Exists && (!AdminWanted || AdminExists)
            ? "Starting " + Name + "…"
            : Exists
                // The database is already there: the pull is for the web UI.
                ? "Pulling " + Service.Admin!.Image + " and starting " + AdminName + "…"
                : $"Pulling {Image} and starting {Name}. The first start downloads the image…"
            : "";
    /// <summary>
    /// Empty when no container exists at all.
    /// </summary>
    public string StatusText => IsRunning ? "running" : Exists ? "stopped" : "";
    public string Error { get => _error; private set { this.RaiseAndSetIfChanged(ref _error, value); this.RaisePropertyChanged(nameof(HasError)); } }
    public bool HasError => Error.Length > 0;
    public string Warning
    {
        get => _warning;
        private set { this.RaiseAndSetIfChanged(ref _warning, value); this.RaisePropertyChanged(nameof(HasWarning)); }
    }
    public bool HasWarning => Warning.Length > 0;

    internal void RefreshWarnings() => Warning = _emulationWarning(Service) ?? "";
    public string Connection { get => _connection; private set { this.RaiseAndSetIfChanged(ref _connection, value); this.RaisePropertyChanged(nameof(HasConnection)); } }
    public bool HasConnection => Connection.Length > 0;

    public async Task StartAsync()
    {
        // StartCommand is created without a canExecute observable, so this check is what blocks
        // starts while busy, running without pending admin, or with an unaccepted EULA.
        if (!CanStart) return;
        Error = "";
        var parsed = new Dictionary<int, int>();
        foreach (var p in Ports)
        {
            // A null Parsed aborts before anything starts, with the trimmed text in the message.
            if (p.Parsed is not { } port) { Error = p.HostPort.Trim() + " is not a port. Ports run from 1 to 65535."; return; }
            // Keyed by container port, so the start delegate knows which host port maps to which
            // container port.
            parsed[p.ContainerPort] = port;
        }
        int? adminHost = null;
        if (AdminWanted && AdminPort is not null)
        {
            if (AdminPort.Parsed is not { } port) { Error = AdminPort.HostPort.Trim() + " is not a port. Ports run from 1 to 65535."; return; }
            // Example: service on 5432 and admin also typed as 5432 is refused here.
            if (parsed.ContainsValue(port))
            {
                Error = $"Port {port} is {Name}'s own. Choose another port for {AdminName}.";
                return;
            }
            adminHost = port;
        }
        // Containers of this service and its admin are skipped, so restarting a stopped service
        // does not clash with its own published ports.
        foreach (var host in adminHost is { } admin ? parsed.Values.Append(admin) : parsed.Values)
        {
            var holder = _containers().FirstOrDefault(c => c.IsRunning
                && !Service.Owns(c) && !Service.OwnsAdmin(c)
                && c.Ports.Any(p => p.PublicPort == host));
            if (holder is not null)
            {
                Error = $"Port {host} is already published by {holder.Name}. Choose another port, or stop that container first.";
                return;
            }
        }
        // Set before the await so the row locks; finally resets it even when the start delegate
        // throws.
        IsStarting = true;
        try { Error = (await _start(Service, parsed, EulaAccepted, adminHost)) ?? ""; }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsStarting = false; }
    }

    internal void Apply(IReadOnlyList<ContainerInfo> containers)
    {
        var owned = containers.Where(Service.Owns).ToList();
        var ownedAdmin = containers.Where(Service.OwnsAdmin).ToList();
        // Captured before Exists changes, to tell a newly found container from one already known.
        var existed = Exists;
        Exists = owned.Count > 0;
        IsRunning = owned.Any(c => c.IsRunning);
        AdminExists = ownedAdmin.Count > 0;
        AdminRunning = ownedAdmin.Any(c => c.IsRunning);
        // An existing admin container keeps AdminWanted true, so the checkbox is no longer needed.
        if (AdminExists) IncludeAdmin = false;
        RefreshAdmin();
        // A stopped service still has its container, and the ports it was given.
        if (!IsStarting && (IsRunning || !existed))
        {
            // Example: a stopped, already known service keeps whatever the user typed, while a
            // running one or one just discovered shows its published ports.
            foreach (var port in Ports)
                if (HostPortOf(owned, port.ContainerPort) is { } host)
                    port.HostPort = host.ToString(CultureInfo.InvariantCulture);
            // Searched in both the service and admin containers.
            if (AdminPort is not null && HostPortOf(owned.Concat(ownedAdmin), AdminPort.ContainerPort) is { } adminHost)
                AdminPort.HostPort = adminHost.ToString(CultureInfo.InvariantCulture);
        }
        // The first declared port is treated as the server port; if no container publishes it, the
        // container port itself is used.
        var serverPort = Service.Ports[0].Container;
        var hostPort = HostPortOf(owned, serverPort) ?? serverPort;
        var adminPort = AdminRunning && AdminPort is not null
            ? HostPortOf(owned.Concat(ownedAdmin), AdminPort.ContainerPort)
            : null;
        if (!IsRunning) Connection = "";
        if (adminPort is null) AdminConnection = "";
        // Fire-and-forget: the task is discarded and the two connection texts are filled when the
        // password lookup ends.
        if (IsRunning || adminPort is not null) _ = ShowConnectionAsync(hostPort, adminPort);
    }

    /// <summary>
    /// First mapping across all given containers whose private port matches; null when none
    /// publishes it.
    /// </summary>
    private static int? HostPortOf(IEnumerable<ContainerInfo> containers, int containerPort) =>
        containers.SelectMany(c => c.Ports).FirstOrDefault(p => p.PrivatePort == containerPort)?.PublicPort;

    private async Task ShowConnectionAsync(int hostPort, int? adminPort)
    {
        string? password = null;
        // Runs on the thread pool; any failure leaves the password null and the connection text is
        // built without it.
        try { password = await Task.Run(() => _operations.PasswordAsync(Service)); }
        catch { }
        // Re-read after the await, as Apply may have changed the state in the meantime.
        if (IsRunning)
            Connection = DevServiceCompose.Connection(Service, hostPort, password);
        if (AdminRunning && adminPort is { } hostPort2)
            AdminConnection = DevServiceCompose.AdminConnection(Service, hostPort2, password);
    }
}
