namespace BoxCar.Core.Prerequisites;

/// <summary>
/// The single place deciding whether BoxCar's main interface may launch.
/// </summary>
public static class PrerequisiteGate
{
    /// <summary>Set to run with the checker off entirely.</summary>
    public const string SkipEnvVar = "BOXCAR_SKIP_PREREQS";

    /// <summary>
    /// Only the exact values "1" and "true" skip; "TRUE" or "yes" do not.
    /// </summary>
    public static bool IsSkipped =>
        Environment.GetEnvironmentVariable(SkipEnvVar) is "1" or "true";

    /// <summary>
    /// Proceeds when skipped or when every unmet item can be fixed silently, blocks when the report
    /// is blocked, and is advisory otherwise.
    /// </summary>
    public static GateDecision Decide(PrerequisiteReport report)
    {
        // Skipping is decided before the report is read, so even a blocked report proceeds.
        if (IsSkipped)
            return GateDecision.Proceed;
        // Blocking is tested first. An empty Unmet list makes All true, so a fully met report
        // proceeds.
        if (report.IsBlocked) return GateDecision.Blocking;
        // Everything left is a silent, password-free change.
        if (report.Unmet.All(i => i.SilentlyFixable)) return GateDecision.Proceed;
        // What is left needs a password or a manual step.
        return GateDecision.Advisory;
    }
}
