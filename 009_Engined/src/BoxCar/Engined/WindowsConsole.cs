using System.Runtime.InteropServices;

namespace BoxCar.Engined;

/// <summary>
/// The one console accommodation the Windows service needs. When the last user signs out,
/// a console process receives a logoff event, which by default ends it — the engine would
/// go down exactly when it should keep serving. This handler consumes that event so the
/// engine keeps its containers running.
/// </summary>
internal static class WindowsConsole
{
    /// <summary>Logoff of a console window.</summary>
    private const uint CtrlLogoffEvent = 5;

    /// <summary>
    /// SetLastError stays set, but the result is not checked by the caller.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(HandlerRoutine handler, bool add);

    private delegate bool HandlerRoutine(uint ctrlType);

    /// <summary>
    /// Registers a handler that returns true for logoff, consuming it, and false for every
    /// other event, leaving those to the handlers registered before it. The delegate is kept
    /// in a static field so it cannot be collected out from under the native side.
    /// </summary>
    public static void IgnoreLogoff()
    {
        // On other platforms this is a no-op, so callers need no platform check.
        if (OperatingSystem.IsWindows())
        {
            SetConsoleCtrlHandler(Handler, add: true);
        }
    }

    /// <summary>
    /// Being a static readonly field, the delegate lives for the process lifetime, so the native
    /// pointer stays valid.
    /// </summary>
    private static readonly HandlerRoutine Handler = ctrlType => ctrlType == CtrlLogoffEvent;
}
