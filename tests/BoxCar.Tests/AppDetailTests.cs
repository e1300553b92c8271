/*
 * Exercises the container detail pane and terminal sessions on a headless Avalonia UI thread,
 * which UiThread starts when the test module loads. Detail runs a labelled busybox with a given
 * script, reconciles the store and builds the pane's view model on the UI thread. Tests then
 * switch tabs, run commands and poll with Eventually, which reads view-model state through Ui.
 * Terminal tests type by raising routed text-input events on the control and read the screen's
 * SelectableTextBlock. The file tests swap the container's /bin/sh for a wrapper that blocks
 * chosen commands on a named pipe, so an older load can finish after a newer one.
 */
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using BoxCar.App;
using BoxCar.App.Controls;
using BoxCar.App.ViewModels;
using Iciclecreek.Terminal;

namespace BoxCar.Tests;

/// <summary>The container detail pane's jobs through its view model, over the real engine.</summary>
public sealed class AppDetailTests : IDisposable
{
    private readonly AppServices _services = new();
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];

    public void Dispose()
    {
        // Removes engine objects only when EngineFactAttribute.Host is set. The plain [Fact] test
        // here makes no container.
        if (EngineFactAttribute.Host is not null) EngineCli.RemoveLabelled($"boxcar.test={_id}");
        _services.Dispose();
    }

    /// <summary>View-model state is made, changed and read on the UI thread, as in the app.</summary>
    private static async Task<T> Ui<T>(Func<T> job) => await Dispatcher.UIThread.InvokeAsync(job);
    private static async Task Ui(Action job) => await Dispatcher.UIThread.InvokeAsync(job);

    private static async Task<T> Eventually<T>(Func<T?> probe) where T : class
    {
        // Up to 200 tries, 50 ms apart (about ten seconds). Each probe runs on the UI thread,
        // where the view model's state lives.
        for (var i = 0; i < 200; i++, await Task.Delay(50))
            if (await Ui(probe) is { } found) return found;
        throw new TimeoutException("the detail pane never showed it");
    }

    private async Task<ContainerDetailViewModel> Detail(string script)
    {
        // The script runs under sh -c; docker run -d prints the id used to find the container in
        // the store.
        var id = EngineCli.Docker("run", "-d", "--stop-timeout", "1", "--name", $"detail-{_id}", "-l", $"boxcar.test={_id}", "local/busybox:1", "sh", "-c", script);
        await _services.Store.ReconcileAsync();
        var info = _services.Store.Containers.Items.Single(c => c.Id == id);
        return await Ui(() => new ContainerDetailViewModel(_services, info, new AgentHandoff(_services, new TerminalViewModel(_services), () => { })));
    }

    [EngineFact]
    public async Task Logs_stream_live_inspect_loads_on_its_tab_and_the_stats_series_fill()
    {
        // "later" comes two seconds after the first lines, so seeing it proves the log keeps
        // streaming rather than being read once. The final sleep keeps the container running.
        using var vm = await Detail(@"echo first; printf '\033[31mred\033[0m plain\n'; sleep 2; echo later; sleep 600");
        await Eventually(() => vm.LogLines.FirstOrDefault(l => l.Text == "later"));
        Assert.Equal("first", vm.LogLines[0].Text);

        // The Logs tab shows a coloured line in its theme colour, with no escape codes.
        var (text, red, want) = await Ui(() =>
        {
            // Lines[1] is the coloured line. Showing it in a window attaches it to the tree, so
            // theme resources resolve for the right theme variant.
            var display = (TextBlock)vm.Lines[1].Display;
            new Window { Content = display }.Show();
            var runs = display.Inlines!.OfType<Run>().ToList();
            return (string.Concat(runs.Select(r => r.Text)), runs[0].Foreground, display.FindResource(display.ActualThemeVariant, "Brush.Ansi.Red"));
        });
        Assert.Equal("red plain", text);
        Assert.NotNull(red);
        // Same checks for the very brush the theme defines as Brush.Ansi.Red, not just an equal
        // colour.
        Assert.Same(want, red);

        // Inspect JSON stays empty until its tab, index 1, is selected; it loads then.
        Assert.Equal("", vm.InspectJson);
        await Ui(() => vm.SelectedTabIndex = 1);
        var json = await Eventually(() => vm.InspectJson is { Length: > 0 } text ? text : null);
        Assert.Equal(vm.Info.Id, JsonDocument.Parse(json).RootElement.GetProperty("Id").GetString());

        // Waits until every chart series holds at least two samples before reading the CPU text.
        await Eventually(() => vm.ChartSeries.All(s => s.Values.Count >= 2) ? vm : null);
        Assert.EndsWith("%", vm.Cpu.ValueText);
    }

    [EngineFact]
    public async Task Files_list_the_root_open_a_folder_and_preview_a_text_file()
    {
        // "greeting" plus echo's newline is 9 bytes, which is why the listing below must show "9
        // B".
        using var vm = await Detail("echo greeting > /etc/motd; sleep 600");
        // Tab index 4 is the Files tab.
        await Ui(() => vm.SelectedTabIndex = 4);
        var etc = await Eventually(() => vm.Files.Entries.FirstOrDefault(e => e.Name == "etc"));
        Assert.True(etc.IsDirectory);

        // Execute returns an observable; Subscribe is what runs the command, here on the UI
        // thread.
        await Ui(() => etc.OpenCommand.Execute().Subscribe());
        var motd = await Eventually(() => vm.Files.Entries.FirstOrDefault(e => e.Name == "motd"));
        Assert.Equal(("/etc", "9 B"), (vm.Files.CurrentPath, motd.SizeText));

        await Ui(() => motd.OpenCommand.Execute().Subscribe());
        await Eventually(() => vm.Files.PreviewText == "greeting\n" ? vm : null);
        Assert.Equal("/etc/motd", vm.Files.PreviewPath);
    }

    [EngineFact]
    public async Task A_stopped_container_that_starts_while_its_pane_is_open_enables_the_terminal_tab()
    {
        // Only created, never started, so the pane opens on a stopped container and can't offer a
        // terminal.
        var id = EngineCli.Docker("create", "--name", $"detail-{_id}", "-l", $"boxcar.test={_id}", "local/busybox:1", "sleep", "600");
        var handoff = new AgentHandoff(_services, new TerminalViewModel(_services), () => { });
        // Each call reconciles and builds a row from the store's current info for the same
        // container.
        async Task<ContainerRowViewModel> Row()
        {
            await _services.Store.ReconcileAsync();
            return new ContainerRowViewModel(_services, _services.Store.Containers.Items.Single(c => c.Id == id), handoff);
        }
        var containers = await Ui(() => new ContainersViewModel(_services, handoff));
        var stopped = await Row();
        var detail = await Ui(() => { containers.Select(stopped); return containers.Detail!; });
        Assert.False(detail.CanOpenTerminal);
        var changed = new List<string?>();
        // Records every property the pane announces, so the test can check the terminal state was
        // notified and not just changed.
        detail.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        EngineCli.Docker("start", id);
        var running = await Row();
        // Selecting the same container with fresh running info must update the pane already open,
        // which is why the original detail object is checked.
        await Ui(() => containers.Select(running));
        Assert.True(detail.CanOpenTerminal);
        Assert.Contains(nameof(detail.CanOpenTerminal), changed);
        Assert.Contains(nameof(detail.TerminalUnavailableReason), changed);
    }

    [EngineFact]
    public async Task Files_a_listing_or_preview_that_returns_late_leaves_the_newer_one_in_place()
    {
        using var vm = await Detail("sleep 600");
        // /pipe is a named pipe, whose read waits for a writer; the container's /bin/sh holds each
        // command naming "slow" until a line reaches the named pipe /gate.
        void Shell(string script) => EngineCli.Docker("exec", vm.Info.Id, "busybox", "sh", "-c", script);
        // /bin/sh is removed first so the redirect writes a new file, not through to what /bin/sh
        // pointed at. The wrapper tests its second argument, the command text after -c, and then
        // runs busybox sh with all the original arguments. /slow and /fast/slow are folders whose
        // paths name "slow", and /note is a file that opens at once.
        Shell("mkdir -p /fast/slow /slow; echo note > /note; mkfifo /gate /pipe; rm /bin/sh; " +
              "printf '#!/bin/busybox sh\\ncase \"$2\" in *slow*) read x < /gate;; esac\\nexec /bin/busybox sh \"$@\"\\n' > /bin/sh; chmod +x /bin/sh");
        await Ui(() => vm.SelectedTabIndex = 4);
        var slow = await Eventually(() => vm.Files.Entries.FirstOrDefault(e => e.Name == "slow"));
        ContainerFileRowViewModel Entry(string name) => vm.Files.Entries.Single(e => e.Name == name);

        // A preview still reading when another file opens keeps out of it.
        await Ui(() => { Entry("pipe").OpenCommand.Execute().Subscribe(); Entry("note").OpenCommand.Execute().Subscribe(); });
        await Eventually(() => vm.Files.PreviewText == "note\n" ? vm : null);
        // Releases the old pipe read with "late". The 1.5 s wait gives that stale result time to
        // land before the check that it didn't.
        Shell("echo late > /pipe");
        await Task.Delay(1500);
        Assert.Equal(("/note", "note\n"), await Ui(() => (vm.Files.PreviewPath, vm.Files.PreviewText)));
        // A listing still running when another folder opens keeps out of it.
        await Ui(() => { slow.OpenCommand.Execute().Subscribe(); Entry("fast").OpenCommand.Execute().Subscribe(); });
        var inner = await Eventually(() => vm.Files.CurrentPath == "/fast" ? vm.Files.Entries.FirstOrDefault(e => e.Name == "slow") : null);
        // Lets the stale /slow listing finish. The path must stay /fast, and the loading flag must
        // not be left on by the old listing.
        Shell("echo > /gate");
        await Task.Delay(1500);
        Assert.Equal(("/fast", false), await Ui(() => (vm.Files.CurrentPath, vm.Files.IsLoading)));

        // While the newest listing runs, an older one that ends leaves the indicator on.
        await Ui(() => { vm.Files.UpCommand.Execute().Subscribe(); inner.OpenCommand.Execute().Subscribe(); });
        await Task.Delay(1500);
        Assert.Equal(("/fast", true), await Ui(() => (vm.Files.CurrentPath, vm.Files.IsLoading)));
        Shell("echo > /gate");
        await Eventually(() => vm.Files.CurrentPath == "/fast/slow" && !vm.Files.IsLoading ? vm : null);
    }

    [Fact]
    public async Task Restarting_a_live_shell_leaves_the_fresh_one_running()
    {
        // A local /bin/sh with no engine, so this is a plain [Fact].
        var session = await Ui(() => new TerminalSessionViewModel("t", "t", Path.GetTempPath(), null, null, _ => { }, _ => { },
            "/bin/sh", ["-c", "echo up; sleep 600"]));
        var (old, screen) = await Ui(() =>
        {
            var control = session.GetOrCreateControl();
            session.EnsureLaunched();
            return (control, (SelectableTextBlock)((TerminalView)control.Content!).Content!);
        });
        await Eventually(() => screen.Text?.Contains("up") == true ? screen : null);
        // Completes when the first control's process exits, proving the reset ended the old shell.
        var killed = new TaskCompletionSource();
        old.ProcessExited += (_, _) => killed.TrySetResult();

        // Reset, new control and relaunch in one UI job, so the old shell may exit after the new
        // one has started.
        await Ui(() => { session.ResetSession(); session.GetOrCreateControl(); session.EnsureLaunched(); });
        // WaitAsync throws a TimeoutException if the old shell is still running after ten seconds.
        await killed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The old shell's exit must not mark the fresh session exited or set its status text.
        Assert.Equal((false, ""), await Ui(() => (session.IsExited, session.StatusText)));
        await Ui(session.Kill);
    }

    [EngineFact]
    public async Task The_terminal_tab_runs_a_shell_in_the_container_on_a_pty_and_reports_its_exit()
    {
        using var vm = await Detail("sleep 600");
        var (session, control, screen) = await Ui(() =>
        {
            vm.EnsureTerminalSession();
            var control = vm.TerminalSession!.GetOrCreateControl();
            vm.TerminalSession.EnsureLaunched();
            return (vm.TerminalSession, control, (SelectableTextBlock)((TerminalView)control.Content!).Content!);
        });
        // Raises the routed text-input event the control gets from typed keys; "\r" is Enter.
        Task Type(string text) => Ui(() => control.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = text }));

        // Waits for the root shell's "#" prompt before typing.
        await Eventually(() => screen.Text?.Contains('#') == true ? screen : null);
        // [ -t 0 ] is true only when stdin is a terminal, so output appears only on a pty. The
        // shell works out 6*7 = 42, and the echoed input holds "$((6*7))", so "\ntty-42" can only
        // match the command's output at the start of a line.
        await Type("[ -t 0 ] && echo tty-$((6*7))\r");
        await Eventually(() => screen.Text?.Contains("\ntty-42") == true ? screen : null);

        // The shell's exit code 3 must reach the status text.
        await Type("exit 3\r");
        await Eventually(() => session.IsExited ? session : null);
        Assert.Equal("Shell exited (code 3).", session.StatusText);
    }
}

/// <summary>
/// The app's UI thread for the tests: one thread owns Avalonia's dispatcher from the start and runs
/// its loop, so what view models and controls post there runs, as in the app. Its first job sets
/// Avalonia up headless with the app's own resources and styles, so a shown window finds the theme.
/// </summary>
internal static class UiThread
{
    /// <summary>
    /// A module initializer runs before any test code in this assembly uses Avalonia.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        using var ready = new ManualResetEventSlim();
        new Thread(() =>
        {
            // Touching Dispatcher.UIThread on this thread first makes this thread the dispatcher's
            // owner.
            _ = Dispatcher.UIThread;
            ready.Set();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true, Name = "UI" }.Start();
        // Waits for the dispatcher to exist before posting to it.
        ready.Wait();
        // Posted, not awaited: it runs once this initializer has returned, before any test's work.
        Dispatcher.UIThread.Post(() => AppBuilder.Configure<ThemeOnly>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting());
    }

    /// <summary>The desktop app without what it starts (services, tray, windows).</summary>
    private sealed class ThemeOnly : BoxCar.App.App
    {
        public override void OnFrameworkInitializationCompleted() { }
    }
}
