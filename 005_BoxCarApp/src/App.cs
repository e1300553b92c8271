/*
 * Runs the Avalonia desktop application: it builds the shared services and owns the main window,
 * the tray or macOS menu-bar popover, and the dialogs. On a first launch where a bundled engine
 * and a live external Docker endpoint both exist, an engine-choice dialog is shown first, and
 * StartApp runs only when it closes. StartApp creates AppServices, wires shutdown cleanup, shows
 * the window unless started with "--tray", and sets up the tray. It then runs the setup gate in
 * the background. A still-blocking prerequisite check quits the app; otherwise the usage-mode
 * prompt is allowed and the engine is started. The `_setupPending` flag keeps the first-run prompt
 * from appearing while setup is still undecided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using BoxCar.App.ViewModels;
using BoxCar.App.Views;
using BoxCar.Core;

namespace BoxCar.App;

public class App : Application
{
    public AppServices? Services { get; private set; }
    private MainWindow? _mainWindow;
    private TrayPopover? _popover;
    private TrayPopoverViewModel? _tray;
    private MacStatusItem? _statusItem;
    /// <summary>
    /// True while a FirstRunDialog is showing, so repeated calls to PromptForUsageModeIfNeeded open
    /// at most one; its Closed handler resets it.
    /// </summary>
    private bool _firstRunDialogOpen;

    /// <summary>
    /// TogglePopover ignores a request that arrives within this span of the popover's HiddenAt:
    /// hidden at t and toggled at t+100 ms does nothing, but at t+300 ms it reopens.
    /// </summary>
    private static readonly TimeSpan ReopenGuard = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Set only in the desktop branch of StartApp and cleared in the finally of RunSetupGateAsync;
    /// while set, the usage-mode prompt is held back.
    /// </summary>
    private bool _setupPending;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var choice = FirstLaunchEngineChoice();
            if (choice is not null)
            {
                // Keeps the app alive when the picker, its only window, closes, so that StartApp
                // can still run.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var picker = new EngineChoiceDialog { DataContext = choice };
                // StartApp runs whenever the picker closes, whatever was chosen in it.
                picker.Closed += (_, _) => StartApp();
                picker.Show();
                base.OnFrameworkInitializationCompleted();
                return;
            }
        }

        StartApp();
        base.OnFrameworkInitializationCompleted();
    }

    private static EngineChoiceViewModel? FirstLaunchEngineChoice()
    {
        var store = new SettingsStore();
        // Only a new settings store with no stored EngineChoice gets the picker.
        if (!store.IsNew || store.Current.EngineChoice.Length > 0) return null;

        // The mock flag or an installed system service means there is no choice to offer.
        if (Core.Legacy.LegacyEnv.IsOn("MOCK") || EngineLayout.IsSystemServiceInstalled()) return null;
        if (!AppServices.BundledEngineAvailable()) return null;

        var external = DockerEndpointLocator.Discover();
        // The picker appears only if at least one discovered endpoint is live; otherwise startup
        // goes straight to StartApp.
        if (!external.Any(e => e.IsLive)) return null;

        return new EngineChoiceViewModel(store, bundledAvailable: true, launchChoice: null, discovered: external);
    }

    private void StartApp()
    {
        Services = new AppServices();
        // Any theme value other than exactly "Light", including an empty one, gives the dark
        // variant.
        RequestedThemeVariant = Services.Settings.Current.Theme == "Light" ? ThemeVariant.Light : ThemeVariant.Dark;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // On shutdown the engine is stopped, waiting up to 10 s with exceptions swallowed,
            // only if the setting asks for it and the engine is not external. The popover, status
            // item, tray model and services are then released in that order.
            desktop.ShutdownRequested += (_, _) =>
            {
                if (Services.Settings.Current.StopEngineOnQuit && !Services.IsExternalEngine)
                {
                    try { Services.Engine.StopAsync().Wait(TimeSpan.FromSeconds(10)); } catch { }
                }
                _popover?.Close();
                if (OperatingSystem.IsMacOS())
                    _statusItem?.Dispose();
                _tray?.Dispose();
                Services.Dispose();
            };

            _setupPending = true;
            StartupTrace.Arm(Services.Engine);
            // Launching with "--tray" starts hidden; the window can still be opened later through
            // the tray or the control pipe.
            var hideOnStart = desktop.Args is { } headlessArgs && headlessArgs.Contains("--tray");
            if (!hideOnStart) ShowMainWindow();

            // The pipe callback posts to the UI thread rather than calling ShowMainWindow
            // directly.
            ControlPipe.StartServer(() => Avalonia.Threading.Dispatcher.UIThread.Post(ShowMainWindow));
        }

        // TrayActions hands the popover delegates that route back into this class, so popover
        // buttons open sections and dialogs on the main window.
        _tray = new TrayPopoverViewModel(
            Services,
            new TrayActions(
                ShowSection,
                ShowContainer,
                DebugContainer,
                ShowGroupActionDialog,
                ShowCleanupDialog,
                Quit,
                HidePopover));

        _tray.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TrayPopoverViewModel.RunningSummary))
                RefreshTrayToolTip();
        };
        // StartMenuBarItem must run before the tooltip and icon setup, because both of those write
        // to `_statusItem` when it exists and fall back to Avalonia's TrayIcon otherwise.
        BuildMacAppMenu();

        StartMenuBarItem();
        RefreshTrayToolTip();
        StartTrayIconAppearanceTracking();

        Services.StartBackground();
        // Not awaited, so the setup gate and the engine start run alongside the UI.
        _ = RunSetupGateAsync();
    }

    private async System.Threading.Tasks.Task RunSetupGateAsync()
    {
        if (Services == null) return;
        try
        {
            // After ConfigureAwait(false) the rest of the method may run off the UI thread, which
            // is why every UI step below goes through the Dispatcher.
            var decision = await Services.Setup.EvaluateAsync().ConfigureAwait(false);
            if (decision == Core.Prerequisites.GateDecision.Blocking)
            {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(ShowSetupDialogAsync);
                // The decision is read again after the dialog closes, because only a
                // still-blocking result quits. In that case the engine is not stopped.
                if (Services.Setup.Decision == Core.Prerequisites.GateDecision.Blocking)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => Quit(stopEngine: false));
                    return;
                }
            }
        }
        finally
        {
            // Cleared even if evaluation throws or the app is quitting, so the prompt is never
            // held back for good.
            _setupPending = false;
        }

        // The usage-mode prompt is suppressed during setup, so it is retried here once the gate
        // has passed.
        Avalonia.Threading.Dispatcher.UIThread.Post(PromptForUsageModeIfNeeded);

        await Services.StartEngineAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Lets setup be reopened later; the engine is started afterwards only if setup no longer
    /// blocks and the engine is stopped.
    /// </summary>
    public async System.Threading.Tasks.Task ShowSetupAsync()
    {
        if (Services == null) return;
        await ShowSetupDialogAsync();
        if (Services.Setup.Decision != Core.Prerequisites.GateDecision.Blocking
            && Services.Engine.Status == Core.Models.EngineStatus.Stopped)
            await Services.StartEngineAsync();
    }

    private async System.Threading.Tasks.Task ShowSetupDialogAsync()
    {
        if (Services == null) return;
        var dialog = new SetupDialog { DataContext = new SetupViewModel(Services) };
        // With a main window the dialog is modal to it. Otherwise it opens as a free window, and a
        // TaskCompletionSource completed on Closed makes the method wait until it is dismissed.
        if (_mainWindow is not null)
        {
            await dialog.ShowDialog(_mainWindow);
            return;
        }
        var closed = new System.Threading.Tasks.TaskCompletionSource();
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        await closed.Task;
    }

    public void ShowMainWindow()
    {
        if (Services == null) return;
        if (_mainWindow == null)
        {
            _mainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(Services)
            };
            // Clearing the field on close makes the next call build a fresh window and view model.
            _mainWindow.Closed += (_, _) => _mainWindow = null;
            _mainWindow.Opened += (_, _) => StartupTrace.Mark("window_ms");
        }
        _mainWindow.Show();
        // Restores the window if it was minimised before activating it; a maximised one stays so.
        if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
        // Checked each time the window is shown, because the prompt needs a main window to be
        // modal to.
        PromptForUsageModeIfNeeded();
    }

    private void PromptForUsageModeIfNeeded()
    {
        if (Services == null || _mainWindow is null) return;
        if (_setupPending || _firstRunDialogOpen) return;
        // The prompt appears only while no usage mode has been chosen.
        if (Services.License.State.Mode != Core.Licensing.UsageMode.Unset) return;

        _firstRunDialogOpen = true;
        var dialog = new FirstRunDialog { DataContext = new FirstRunViewModel(Services.License) };
        dialog.Closed += (_, _) => _firstRunDialogOpen = false;
        // Not awaited; the flag is reset by the Closed handler instead.
        dialog.ShowDialog(_mainWindow);
    }

    private void OnTrayClicked(object? sender, EventArgs e) => TogglePopover();

    private void StartTrayIconAppearanceTracking()
    {
        // Only on macOS, where the tray icon follows the system light or dark appearance as it
        // changes.
        if (!OperatingSystem.IsMacOS() || PlatformSettings is not { } platform) return;
        ApplyTrayIcon(platform.GetColorValues().ThemeVariant);
        platform.ColorValuesChanged += (_, values) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyTrayIcon(values.ThemeVariant));
    }

    /// <summary>
    /// A dark system theme gets the white icon, and any other theme gets the dark icon.
    /// </summary>
    internal static string TrayIconAsset(PlatformThemeVariant variant) =>
        variant == PlatformThemeVariant.Dark ? "tray-white.png" : "tray-dark.png";

    private void ApplyTrayIcon(PlatformThemeVariant variant)
    {
        using var stream = AssetLoader.Open(new Uri($"avares://BoxCar.App/Assets/{TrayIconAsset(variant)}"));
        // The macOS status item takes raw image bytes, so the asset stream is copied into an
        // array. Elsewhere only the first Avalonia tray icon is updated.
        if (OperatingSystem.IsMacOS() && _statusItem != null)
        {
            using var buffer = new System.IO.MemoryStream();
            stream.CopyTo(buffer);
            _statusItem.SetImage(buffer.ToArray());
            return;
        }
        var icons = TrayIcon.GetIcons(this);
        if (icons is null || icons.Count <= 0) return;
        icons[0].Icon = new WindowIcon(stream);
    }

    private void RefreshTrayToolTip()
    {
        // It can be triggered from a view-model PropertyChanged raised off the UI thread, so it
        // re-posts itself to the UI thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshTrayToolTip);
            return;
        }
        string toolTip = _tray == null ? "BoxCar" : $"BoxCar — {_tray.RunningSummary}";
        if (OperatingSystem.IsMacOS() && _statusItem != null)
        {
            _statusItem.SetToolTip(toolTip);
            return;
        }

        var icons = TrayIcon.GetIcons(this);
        if (icons is null || icons.Count <= 0) return;
        icons[0].ToolTipText = toolTip;
    }

    /// <summary>
    /// macOS desktop only. If creating the native status item throws, the method returns and the
    /// Avalonia tray icons stay visible as the fallback. On success they are hidden, so only one
    /// menu-bar entry shows.
    /// </summary>
    private void StartMenuBarItem()
    {
        if (!OperatingSystem.IsMacOS())
            return;
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime)
            return;
        MacDockIcon.ApplyIfUnbundled();
        try
        {
            _statusItem = new MacStatusItem(() => Avalonia.Threading.Dispatcher.UIThread.Post(TogglePopover));
        }
        catch
        {
            return;
        }
        var icons = TrayIcon.GetIcons(this);
        if (icons is not null)
            foreach (var icon in icons)
                icon.IsVisible = false;
    }

    private void TogglePopover()
    {
        if (_tray is null) return;
        if (_popover is { IsVisible: true })
        {
            HidePopover();
            return;
        }
        // A visible popover is hidden above. A recently hidden one is not reopened within
        // ReopenGuard, and a new popover is created only the first time and then reused.
        if (_popover is not null && DateTime.UtcNow - _popover.HiddenAt < ReopenGuard)
            return;
        _popover ??= new TrayPopover { DataContext = _tray };
        // On macOS the popover is anchored to the status item's screen bounds; elsewhere null is
        // passed.
        _popover.ShowAt(OperatingSystem.IsMacOS() ? _statusItem?.ScreenBounds : null);
    }

    private void HidePopover() => _popover?.Hide();

    private void BuildMacAppMenu()
    {
        if (!OperatingSystem.IsMacOS()) return;
        // Command+comma opens the Settings section, as in the standard macOS app menu.
        var settings = new NativeMenuItem("Settings…") { Gesture = new KeyGesture(Key.OemComma, KeyModifiers.Meta) };
        settings.Click += (_, _) => ShowSection("Settings");
        NativeMenu.SetMenu(this, new NativeMenu { Items = { settings } });
    }

    /// <summary>
    /// If the main window is missing after ShowMainWindow, for example because Services is still
    /// null, the section is left unset.
    /// </summary>
    private void ShowSection(string section)
    {
        ShowMainWindow();
        if (_mainWindow?.DataContext is MainWindowViewModel vm)
            vm.SelectedSectionName = section;
    }

    private void ShowContainer(Core.Models.ContainerInfo container)
    {
        ShowSection("Containers");
        if (_mainWindow?.DataContext is MainWindowViewModel vm)
            vm.Containers.SelectById(container.Id);
    }

    private void DebugContainer(Core.Models.ContainerInfo container, string prompt)
    {
        ShowMainWindow();
        if (_mainWindow?.DataContext is MainWindowViewModel vm)
            _ = vm.Handoff.DebugContainerAsync(container, prompt: prompt);
    }

    /// <summary>
    /// async void, so the tray action returns as soon as the modal dialog opens. Nothing is shown
    /// if there is no main window.
    /// </summary>
    private async void ShowGroupActionDialog(Core.ContainerGroup group, GroupAction action)
    {
        if (Services is null) return;
        ShowSection("Containers");
        if (_mainWindow is null) return;
        var vm = new GroupActionViewModel(Services, group.Name, action, group.Containers);
        var dialog = new GroupActionDialog { DataContext = vm };
        await dialog.ShowDialog(_mainWindow);
    }

    private async void ShowCleanupDialog(Core.Models.ContainerInfo container)
    {
        if (Services is null) return;
        ShowSection("Containers");
        if (_mainWindow is null) return;
        var vm = new ContainerCleanupViewModel(Services, container);
        var dialog = new CleanupDialog { DataContext = vm };
        await dialog.ShowDialog(_mainWindow);
    }

    /// <summary>
    /// Does nothing outside the desktop lifetime. When asked, it stops the engine with a 10 s wait
    /// and swallowed errors before shutting down.
    /// </summary>
    private void Quit(bool stopEngine)
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;
        if (stopEngine && Services != null)
        {
            try { Services.Engine.StopAsync().Wait(TimeSpan.FromSeconds(10)); } catch { }
        }
        desktop.Shutdown();
    }
}
