using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using BoxCar.Core;
using BoxCar.Core.Legacy;
using BoxCar.Core.Models;
using ReactiveUI.Avalonia;

namespace BoxCar.App;

internal static class Program
{
    /// <summary>
    /// Process entry point. A second launch asks the running instance to show its window
    /// and exits instead of starting another copy.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The lock is taken before Avalonia starts, so a second launch never builds a UI.
        if (!SingleInstance.TryAcquire())
        {
            // Another instance holds the lock: ask it to show its window.
            ControlPipe.SignalShowWindow();
            return 0;
        }
        try
        {
            // The exit code of the desktop lifetime becomes the process exit code.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Released in finally so the lock file is freed even when startup throws.
            SingleInstance.Release();
        }
    }

    /// <summary>Builds the Avalonia application.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().UseReactiveUI(_ => { });

    /// <summary>
    /// The process-wide stopwatch that startup milestones are measured against.
    /// </summary>
    public static readonly Stopwatch StartupClock = Stopwatch.StartNew();

    // A static constructor makes the runtime start StartupClock before Main runs, not at the
    // first milestone that reads it.
    static Program() { }
}
