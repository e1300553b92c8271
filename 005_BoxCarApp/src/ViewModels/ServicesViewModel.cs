using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using BoxCar.Core;
using BoxCar.Core.Models;
using BoxCar.Core.Operations;
using BoxCar.Core.Prerequisites;
using BoxCar.Core.Services;
using DynamicData;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// The Services dashboard: the catalogue laid out as its own screen, one card per entry.
/// This is where a service is started without going through `docker compose` by hand.
/// </summary>
public sealed class ServicesViewModel : ViewModelBase
{
    readonly AppServices services;
    readonly ServiceOperations operations;

    public ServicesViewModel(
        AppServices services,
        ServiceOperations? operations = null,
        Func<DevService, IReadOnlyDictionary<int, int>, bool, int?, Task<string?>>? start = null)
    {
        this.services = services;
        // When no operations object is given, one is built from the app's secrets and the services
        // directory, so every card shares one instance.
        this.operations = operations ?? new ServiceOperations(services.Secrets, AppPaths.ServicesDir);

        // Tests can pass their own start delegate; without one, every card starts through
        // StartAsync.
        start ??= StartAsync;

        foreach (var service in DevServiceCatalog.All)
            Rows.Add(new ServiceRowViewModel(
                service,
                this.operations,
                start,
                WarningFor,
                ContainersNow));

        // Containers arrive as a burst on every refresh; recompute the cards once.
        services.Store.Containers
            .Connect()
            .ToCollection()
            .Throttle(TimeSpan.FromMilliseconds(500))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(containers => Apply(containers.ToArray()));

        // The setup check notices Rosetta's arrival by firing `Changed`; we redraw the
        // cards' warnings when the report moves.
        services.Setup.Changed += (_, _) => Dispatcher.UIThread.Post(CheckRosetta);
    }

    /// <summary>One row per card in the catalogue.</summary>
    public ObservableCollection<ServiceRowViewModel> Rows { get; } = new();

    public string Intro => "Common development services, run from their publishers' own "
        + "images. BoxCar ships none of them: the engine downloads the image the first time "
        + "you start one. Each is free to run for local development under the licence shown; "
        + "read it before relying on one for anything else.";

    /// <summary>Called when the screen is shown: refresh every card's warnings.</summary>
    public void OnActivated()
    {
        foreach (var row in Rows)
            row.RefreshWarnings();
    }

    // -- Actions ---------------------------------------------------------

    async Task<string?> StartAsync(
        DevService service,
        IReadOnlyDictionary<int, int> ports,
        bool eula,
        int? adminPort)
    {
        // Mock mode is checked before anything is launched, so the card gets a sentence back in
        // place of a compose failure.
        if (services.IsMockMode)
            return "The mock engine cannot run compose. Start BoxCar without BOXCAR_MOCK to add a service.";

        try
        {
            // Compose runs inside Task.Run so the whole operation, including any synchronous work
            // before its first await, stays off the UI thread.
            var outcome = await Task.Run(
                () => operations.StartAsync(service, ports, eula, services.Endpoint?.Uri, adminHostPort: adminPort));

            // `--wait` makes a crash-looping service come back non-zero, so the message
            // keeps the tail of its output.
            if (outcome.ExitCode == 0)
                return null;

            // Only the last six non-blank, trimmed lines of the output are kept; a crash loop can
            // print far more, and the message has to fit on a card.
            var detail = string.Join(
                Environment.NewLine,
                outcome.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .TakeLast(6));

            // A timeout puts the operation's note ahead of the output tail. Otherwise the tail is
            // used, and when the output is empty the exit code is reported, or "no exit code" when
            // there was none.
            var reason = outcome.TimedOut
                ? (outcome.Note + Environment.NewLine + detail).Trim()
                : detail.Length > 0
                    ? detail
                    : $"docker compose exited with {outcome.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "no exit code"}.";

            // An `exec format error` in the output gets advice that names the fix.
            var execAdvice = services.ExecFormatAdviceFor(outcome.Output);
            // The exec-format advice is appended on its own line after the reason and never
            // replaces it.
            return execAdvice is null ? reason : reason + Environment.NewLine + execAdvice;
        }
        catch (OperationException ex)
        {
            // Already a sentence the user can act on.
            return ex.Message;
        }
        catch (Exception ex)
        {
            return $"Couldn't run docker compose: {ex.Message}";
        }
    }

    /// <summary>
    /// The warning for an image that can't run here, in advance: only for an amd64 image
    /// when the Rosetta check is not satisfied, `null` for everything else.
    /// </summary>
    string? WarningFor(DevService service)
    {
        // Only an exact "linux/amd64" platform can warn; any other value, null included, gives no
        // warning.
        if (service.Platform != "linux/amd64")
            return null;

        // A report without the "mac-rosetta" item is treated as nothing to warn about, so only a
        // report that holds the item and marks it unsatisfied gives a warning.
        var rosetta = services.Setup.Report.Items.FirstOrDefault(i => i.Id == "mac-rosetta");
        if (rosetta is null || rosetta.IsSatisfied)
            return null;

        return $"This image is built for Intel and this Mac has no Rosetta to run it. "
            + $"Install it with `{rosetta.ManualCommand}`, then restart the engine.";
    }

    /// <summary>
    /// The store is copied into an array so a card reads a fixed snapshot while refreshes continue.
    /// </summary>
    IReadOnlyList<ContainerInfo> ContainersNow() => services.Store.Containers.Items.ToArray();

    /// <summary>Re-evaluate every card's warnings against the setup check's last read on Rosetta.</summary>
    void CheckRosetta()
    {
        foreach (var row in Rows)
            row.RefreshWarnings();
    }

    /// <summary>Push freshly read containers into every card.</summary>
    internal void Apply(IReadOnlyList<ContainerInfo> containers)
    {
        foreach (var row in Rows)
            row.Apply(containers);
    }
}

/// <summary>
/// One row in the port list: a service port and the host port it is published on.
/// Changing the host port is how two servers avoid fighting over <c>5432</c>.
/// </summary>
public sealed class ServicePortViewModel : ViewModelBase
{
    string _hostPort;
    bool _canEdit;

    public ServicePortViewModel(DevServicePort port, bool canEdit, int? hostPort = null)
    {
        // With no saved host port, the field starts equal to the container port, e.g. 5432
        // published on 5432.
        _hostPort = (hostPort ?? port.Container).ToString(CultureInfo.InvariantCulture);
        _canEdit = canEdit;
        ContainerPort = port.Container;
        Label = port.Label;
    }

    /// <summary>The port the service listens on inside its container.</summary>
    public int ContainerPort { get; }

    public string Label { get; }

    /// <summary>
    /// Whether the host port still takes effect. The engine only reads a compose file at
    /// creation, so once the container exists the field is shown but refuses input.
    /// </summary>
    public bool CanEdit
    {
        get => _canEdit;
        internal set => this.RaiseAndSetIfChanged(ref _canEdit, value);
    }

    public string HostPort
    {
        get => _hostPort;
        // A null assignment from the binding becomes an empty string, so Trim in Parsed never sees
        // null.
        set => this.RaiseAndSetIfChanged(ref _hostPort, value ?? "");
    }

    /// <summary>The typed value as a port, or <c>null</c> for blank, non-numeric and out-of-range.</summary>
    public int? Parsed => int.TryParse(HostPort.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
        && port is >= 1 and <= 65535
            ? port
            : null;
}
