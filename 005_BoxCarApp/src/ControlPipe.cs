using System;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BoxCar.Core;
using BoxCar.Core.Legacy;

namespace BoxCar.App;

/// <summary>
/// Named pipe that lets the CLI tell a running app to raise its window, instead of launching
/// a second instance. The pipe name is scoped to the data directory, so installs with
/// different data directories don't collide.
/// </summary>
public static class ControlPipe
{
    /// <summary>
    /// Set once by the static constructor; client and server must compute the same name or the
    /// signal never arrives.
    /// </summary>
    private static readonly string PipeName;

    /// <summary>Ask the running instance (if any) to raise its window.</summary>
    public static void SignalShowWindow()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most one second, so a launch with no running instance is delayed by about
            // that much before the catch.
            pipe.Connect(timeout: 1000);
            var bytes = "show"u8.ToArray();
            pipe.Write(bytes, 0, bytes.Length);
        }
        catch
        {
            // No server listening — nobody to signal.
        }
    }

    /// <summary>Listen for "raise your window" requests for the life of the process.</summary>
    public static void StartServer(Action onShowRequested)
    {
        // Fire-and-forget loop with no exit; it ends only with the process.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // One instance accepts a time: raising an already-foreground window is cheap.
                    using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync().ConfigureAwait(false);

                    var buffer = new byte[16];
                    var read = await server.ReadAsync(buffer).ConfigureAwait(false);
                    // Only the prefix is checked, and at most 16 bytes are read, so trailing bytes
                    // after "show" are ignored.
                    if (Encoding.UTF8.GetString(buffer, 0, read).StartsWith("show"))
                        onShowRequested();
                }
                catch
                {
                    // Pipe hiccup — keep listening.
                    await Task.Delay(1000).ConfigureAwait(false);
                }
            }
        });
    }

    static ControlPipe()
    {
        var data = LegacyEnv.Get("DATA_DIR");
        // The name is hashed only when DATA_DIR is set, so default installs share one fixed name;
        // only the first 8 hex characters of the digest are kept.
        PipeName = data is { Length: > 0 }
            ? "boxcar-ctl-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppPaths.Root))).Substring(0, 8)
            : "boxcar-ctl";
    }
}
