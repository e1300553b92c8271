using System.CommandLine;
using System.Diagnostics;

namespace BoxCar.Cli.Commands;

/// <summary>
/// <c>boxcar gui</c> — open the desktop app. The CLI ships beside it
/// (<c>BoxCar.App.app/Contents/MacOS</c> on macOS, next to the exe elsewhere),
/// so the app is found relative to ourselves.
/// </summary>
internal static class GuiCommand
{
    public static void AddTo(RootCommand root, CliContext ctx)
    {
        var gui = new Command("gui", "Open the BoxCar window (the desktop app installed alongside this CLI).");
        gui.SetAction(_ =>
        {
            var app = FindApp();
            if (app is null)
            {
                ctx.Err.WriteLine("The BoxCar desktop app is not installed beside this CLI. Get it from https://github.com/ZalreNo-Platform/BoxCar/releases");
                return 1;
            }

            try
            {
                // macOS: the app is a .app bundle, opened through `open`.
                // Elsewhere the bundled exe runs directly.
                if (OperatingSystem.IsMacOS())
                    Process.Start(new ProcessStartInfo("open", new[] { app }) { UseShellExecute = false });
                else
                    Process.Start(new ProcessStartInfo(app) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(app)! });
                return 0;
            }
            catch (Exception e)
            {
                ctx.Err.WriteLine($"Could not start {app}: {e.Message}");
                return 1;
            }
        });
        root.Subcommands.Add(gui);
    }

    /// <summary>The desktop app (its .app bundle on macOS, its executable elsewhere) relative to this process, or null when it is not installed beside the CLI.</summary>
    internal static string? FindApp(string? baseDir = null)
    {
        baseDir ??= AppContext.BaseDirectory;

        // macOS ships us at BoxCar.App.app/Contents/MacOS — the desktop
        // app is the BoxCar.App.app bundle itself.
        if (OperatingSystem.IsMacOS())
        {
            // Two levels up from Contents/MacOS is the bundle, e.g. X.app/Contents/MacOS/ gives
            // X.app; it only counts if it ends in .app and exists.
            var bundle = Path.GetFullPath(Path.Combine(baseDir, "..", ".."));
            if (bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase) && Directory.Exists(bundle))
                return bundle;
        }

        // Plain install (Windows, Linux, or a loose macOS extract): the desktop
        // executable sits directly beside the CLI.
        var sibling = Path.Combine(baseDir, OperatingSystem.IsWindows() ? "BoxCar.App.exe" : "BoxCar.App");
        return File.Exists(sibling) ? sibling : null;
    }
}
