using BoxCar.Core.Models;

namespace BoxCar.Core.Ai;

/// <summary>
/// Prompt suggestions offered by the toast's menus. Call-time inputs (like "a healthy run
/// exists in the log buffer") are the caller's responsibility — pass the flags in.
/// </summary>
public static class DebugPrompts
{
    /// <summary>
    /// Ordered suggestions for a container debug action. The cause question is always first.
    /// </summary>
    public static IReadOnlyList<string> For(ContainerInfo container, bool hasPreviousHealthyRun)
    {
        // The cause question is added before any condition, which keeps it first for every
        // container.
        var suggestions = new List<string> { Cause(container) };
        if (hasPreviousHealthyRun)
        {
            suggestions.Add(@"Compare this run with the last healthy start");
        }
        if (container.ComposeService is { Length: > 0 })
        {
            suggestions.Add(@"Check the compose config for this service");
        }

        return suggestions;
    }

    private static string Cause(ContainerInfo container)
    {
        // Unhealthy takes precedence over state, so a running container failing its health check
        // is asked about health rather than exit.
        if (container.Health() == HealthCheck.Unhealthy)
        {
            return @"Why is " + container.Name + @" failing its health check?";
        }

        switch (container.State)
        {
            // The guarded case must stay above the plain Restarting case, or the exit code would
            // never be mentioned.
            case ContainerState.Restarting when container.ExitCode() is { } code:
                return $"Why does {container.Name} keep restarting after exiting with {code}?";
            case ContainerState.Restarting:
                return @"Why does " + container.Name + @" keep restarting?";
            default:
                // Any state other than Restarting lands here, including Running when the health
                // check is not Unhealthy.
                return container.ExitCode() is { } exitCode
                    ? $"Why did {container.Name} exit with {exitCode}?"
                    : @"Why is " + container.Name + @" not running?";
        }
    }
}
