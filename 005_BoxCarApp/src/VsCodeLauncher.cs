using System;
using System.Diagnostics;
using System.IO;

namespace BoxCar.App;

/// <summary>
/// Opens a workspace folder in Visual Studio Code.
/// </summary>
/// <remarks>
/// The folder is passed as a discrete argument rather than interpolated into a command line,
/// since paths can carry spaces.
/// </remarks>
public static class VsCodeLauncher
{
    /// <summary>Where <c>code</c> resolves to, when it is found; otherwise null.</summary>
    private static readonly string? Command = Locate();

    /// <summary>Whether the control should be offered at all.</summary>
    public static bool IsInstalled { get; } = Command is not null;

    /// <summary>Opens <paramref name="path"/> in VS Code. Best effort: a failure is swallowed.</summary>
    public static void OpenFolder(string path)
    {
        if (Command is null) return;

        try
        {
            ProcessStartInfo info;
            // "open" is only returned for macOS by Locate, and it signals that a bundle was found.
            if (OperatingSystem.IsMacOS() && Command == "open")
            {
                // `open -a` hands the folder to the registered application; no shell involved,
                // so the path needs no quoting.
                info = new ProcessStartInfo("open");
                info.ArgumentList.Add("-a");
                info.ArgumentList.Add("Visual Studio Code");
                info.ArgumentList.Add(path);
            }
            else
            {
                info = new ProcessStartInfo(Command);
                info.ArgumentList.Add(path);
            }

            // No shell is used, so the path reaches the program as one argument even with spaces.
            info.UseShellExecute = false;
            Process.Start(info);
        }
        catch
        {
            // Opening an external editor is a nicety; an unstartable one must not take the app down.
        }
    }

    /// <summary>Where VS Code is: a known install location if present, otherwise a PATH scan.</summary>
    private static string? Locate()
    {
        if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var bundle = "/Applications/Visual Studio Code.app";
            var user = Path.Combine(home, "Applications", "Visual Studio Code.app");
            return Directory.Exists(bundle) || Directory.Exists(user)
                ? "open"                       // LaunchServices resolves the bundle
                : FindOnPath("code");          // a `code` the user put on the PATH by hand
        }
        if (OperatingSystem.IsWindows())
        {
            // Both the per-user and the machine-wide install locations are checked.
            var paths = new[]
            {
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Programs", "Microsoft VS Code", "Code.exe"),
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles), "Microsoft VS Code", "Code.exe"),
            };
            // The per-user install is checked first, so it wins over the machine-wide one.
            foreach (var candidate in paths)
                if (File.Exists(candidate)) return candidate;

            // Otherwise fall back to a command-line launcher on the PATH.
            return FindOnPath("code.cmd") ?? FindOnPath("code.exe");
        }
        // Elsewhere the PATH is the whole of detection.
        return FindOnPath("code");
    }

    /// <summary>Scans PATH for a file, without spawning a shell to do it.</summary>
    private static string? FindOnPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (path is null) return null;
        // Empty entries are skipped so that Path.Combine does not turn them into paths relative to
        // the current directory.
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
