using System.Text.RegularExpressions;

using BoxCar.Core.Models;

namespace BoxCar.Core;

// Read-side health translation at the adapter boundary. The adapter keeps docker's
// human status string; the rest of the app reads State / Health / ExitCode and never
// parses prose. "Show failures before liveness" folds here. Pure.
public static partial class ContainerHealth
{
    // The exit code from a status like "Exited (137) 2 hours ago" or "Dead (2)", or null.
    public static int? ExitCode(this ContainerInfo container)
    {
        // The first parenthesised integer wins, so "Exited (137)" yields 137; a value too large
        // for int fails TryParse and gives null.
        var match = ExitCodePattern().Match(container.Status);

        return match.Success && int.TryParse(match.Groups[1].Value, out var code)
            ? code
            : null;
    }

    // The healthcheck verdict, parsed from the adapter's status prose.
    public static HealthCheck Health(this ContainerInfo container)
    {
        var status = container.Status;

        // Order matters: "(unhealthy)" contains "healthy)", and checking "(healthy)" first would
        // never report it, since a check for "(healthy)" alone would match only when the paren
        // precedes it.
        if (status.Contains("(health: starting)", StringComparison.OrdinalIgnoreCase))
        {
            return HealthCheck.Starting;
        }

        // Must stay ahead of the "(healthy)" test so an unhealthy verdict is never read as
        // healthy.
        if (status.Contains("(unhealthy)", StringComparison.OrdinalIgnoreCase))
        {
            return HealthCheck.Unhealthy;
        }

        if (status.Contains("(healthy)", StringComparison.OrdinalIgnoreCase))
        {
            return HealthCheck.Healthy;
        }

        return HealthCheck.None;
    }

    // Terminal failure: dead, a nonzero exit, or an unhealthy check.
    public static bool HasFailed(ContainerInfo container) =>
        container.State == ContainerState.Dead ||
        (container.State == ContainerState.Exited && ExitCode(container) is not (null or 0)) ||
        Health(container) == HealthCheck.Unhealthy;

    // Starting up / transitioning: restarting, or running with health: starting.
    public static bool IsStarting(ContainerInfo container) =>
        container.State == ContainerState.Restarting ||
        (container.State == ContainerState.Running && Health(container) == HealthCheck.Starting);

    // The roll-up tone for one container: failure first, then transition, then state.
    public static HealthTone Tone(ContainerInfo container)
    {
        // Failure outranks everything, so an unhealthy container that is still running shows
        // danger rather than success.
        if (HasFailed(container))
        {
            return HealthTone.Danger;
        }

        if (IsStarting(container))
        {
            return HealthTone.Warning;
        }

        // Paused is a warning, not idle; any other non-running state, including a clean exit 0,
        // falls through to idle.
        if (container.State == ContainerState.Paused)
        {
            return HealthTone.Warning;
        }

        return container.State == ContainerState.Running
            ? HealthTone.Success
            : HealthTone.Idle;
    }

    // A Compose project's overall tone from its services: danger wins, then warning,
    // then success when all run, idle when none do.
    public static HealthTone Tone(IReadOnlyList<ContainerInfo> containers)
    {
        // An empty project is idle rather than success, which All() would otherwise report for no
        // services.
        if (containers.Count == 0)
        {
            return HealthTone.Idle;
        }

        if (containers.Any(HasFailed))
        {
            return HealthTone.Danger;
        }

        if (containers.Any(IsStarting))
        {
            return HealthTone.Warning;
        }

        if (containers.All(c => c.State == ContainerState.Running))
        {
            return HealthTone.Success;
        }

        // A mix of running and stopped services reads as a warning; only when none run is it idle.
        return containers.Any(c => c.State == ContainerState.Running)
            ? HealthTone.Warning
            : HealthTone.Idle;
    }

    /// <summary>
    /// Matches a signed integer in parentheses, such as "(137)" or "(-1)".
    /// </summary>
    [GeneratedRegex(@"\((-?\d+)\)")]
    private static partial Regex ExitCodePattern();
}
