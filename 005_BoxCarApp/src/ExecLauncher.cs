using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;

namespace BoxCar.App;

/// <summary>
/// Opens an interactive shell for a running BoxCar container in a native terminal window.
/// BoxCar never pipes these around — the user gets a real terminal, so full TUIs (vim, less,
/// ...) work.
/// </summary>
public static class ExecLauncher
{
    public static bool IsSupported =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <param name="containerId">Docker container ID.</param>
    /// <param name="containerName">Display name — window title.</param>
    /// <param name="endpoint">The specific engine to connect to — default host when null.</param>
    public static void OpenShell(string containerId, string containerName, Uri? endpoint = null)
    {
        if (OperatingSystem.IsWindows())
        {
            // bash if the image has it, else sh (alpine has no bash).
            var inner = "docker exec -it " + containerId + " /bin/sh -c " +
                        "\"command -v bash >/dev/null && exec bash || exec sh\"";
            // Quotes are stripped because the title is wrapped in double quotes on the wt and
            // start command lines.
            var title = (containerName ?? "").Replace("\"", "");

            // Windows Terminal tab titled with the container name; else a plain console window.
            try
            {
                // Throws when wt.exe cannot be started, which moves on to the cmd fallback.
                Process.Start(new ProcessStartInfo("wt.exe",
                    "new-tab --title \"" + title + "\" -- " + inner)
                { UseShellExecute = true });
            }
            catch
            {
                try
                {
                    // start opens its own console window, so the cmd.exe launching it is kept
                    // hidden.
                    Process.Start(new ProcessStartInfo("cmd.exe",
                        "/c start \"" + title + "\" " + inner)
                    { UseShellExecute = false, CreateNoWindow = true });
                }
                catch { /* no shell available; nothing to do */ }
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            // The docker path is single-quoted since it may contain spaces.
            // The engine endpoint is prefixed as DOCKER_HOST so exec reaches the same daemon
            // list/inspect did, instead of falling back to the default socket.
            var hostPrefix = endpoint is { Scheme: "unix" } ? "DOCKER_HOST=" + ShellQuote("unix://" + endpoint.AbsolutePath) + " " : "";
            // Returns a full path when a bundled or managed binary exists, otherwise the bare name
            // resolved through PATH by the Terminal shell.
            var dockerBin = ResolveMacDockerBinary();
            // The command is first made safe for the shell, then escaped again below for the
            // AppleScript string literal, so both layers survive.
            var command   = $"{hostPrefix}{ShellQuote(dockerBin)} exec -it {ShellQuote(containerId)} {"/bin/sh -c \"command -v bash >/dev/null && exec bash || exec sh\""}";

            // Terminal.app is present on every Mac.
            try
            {
                // AppleScript string escaping: quotes and backslashes.
                var escaped = command
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"");

                // ArgumentList passes each -e script as one argument, so no further quoting is
                // needed for osascript itself.
                Process.Start(new ProcessStartInfo("osascript")
                {
                    ArgumentList =
                    {
                        "-e", $"tell application \"Terminal\" to do script \"{escaped}\"",
                        "-e", "tell application \"Terminal\" to activate"
                    },
                    UseShellExecute = false
                });
            }
            catch { /* no shell available; nothing to do */ }
        }
    }

    /// <summary>
    /// Closes the quote, emits an escaped quote, and reopens: it's -&gt; 'it'\''s'. Null becomes
    /// ''.
    /// </summary>
    private static string ShellQuote(string value) =>
        "'" + (value ?? "").Replace("'", "'\\''") + "'";

    // Looks beside the app binary, then in ~/.boxcar/bin, else relies on PATH.
    private static string ResolveMacDockerBinary()
    {
        var inBundle = Path.Combine(AppContext.BaseDirectory, "docker");
        if (File.Exists(inBundle)) return inBundle;

        // Checked only when no binary sits beside the app.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            ".boxcar", "bin", "docker")
               is var managed && File.Exists(managed)
            ? managed
            : "docker"; // last resort
    }
}
