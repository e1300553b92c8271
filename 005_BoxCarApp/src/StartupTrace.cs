using System;
using System.Collections.Generic;
using System.IO;
using BoxCar.Core;
using BoxCar.Core.Legacy;
using BoxCar.Core.Models;

namespace BoxCar.App;

/// <summary>
/// Measurement logging for the time spent before the window is usable.
/// </summary>
/// <remarks>
/// Every milestone is timestamped off one stopwatch (<see cref="Program.StartupClock"/>).
/// Nothing is enabled by default: the legacy <c>STARTUP_TRACE</c> environment switch
/// turns it on.
/// </remarks>
internal static class StartupTrace
{
    private static readonly bool Enabled = LegacyEnv.IsOn("STARTUP_TRACE");
    private static readonly HashSet<string> Marked = [];
    private static readonly object Gate = new();

    /// <summary>
    /// Marks <c>engine_ms</c> when the engine first reports that it is running.
    /// </summary>
    public static void Arm(IEngineHost engine)
    {
        if (!Enabled) return;

        // The handler is never detached. Repeated Running events are harmless because Mark records
        // only the first.
        engine.StatusChanged += (_, status) =>
        {
            if (status == EngineStatus.Running) Mark("engine_ms");
        };
    }

    /// <summary>Records one named milestone against the process stopwatch. First wins.</summary>
    /// <remarks>
    /// Each milestone is appended as one line to <c>startup.log</c> in the logs directory.
    /// </remarks>
    public static void Mark(string milestone)
    {
        if (!Enabled) return;

        // The time is read before taking the lock, so waiting on Gate does not inflate the figure.
        var now = Program.StartupClock.ElapsedMilliseconds;
        lock (Gate)
        {
            // A duplicate milestone is dropped and writes nothing.
            if (!Marked.Add(milestone)) return;

            try
            {
                Directory.CreateDirectory(AppPaths.LogsDir);
                // Each mark opens and closes the file again, so lines from separate runs
                // interleave by append order.
                File.AppendAllText(
                    Path.Combine(AppPaths.LogsDir, "startup.log"),
                    $"{DateTimeOffset.UtcNow:O} pid={Environment.ProcessId} {milestone}={now}{Environment.NewLine}");
            }
            catch
            {
                // Diagnostics must never become the first failure this app reports.
            }
        }
    }
}
