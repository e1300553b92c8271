namespace BoxCar.Core.Prerequisites;

/// <summary>
/// What BoxCar gets on a platform it does not elevate-manage: an empty report and nothing to install.
/// </summary>
public sealed class NullPrerequisiteChecker : IPrerequisiteChecker
{
    public string PlatformName => "none";

    /// <summary>
    /// An empty report has nothing unmet, so PrerequisiteGate.Decide returns Proceed for it.
    /// </summary>
    public Task<PrerequisiteReport> ProbeAsync(CancellationToken ct = default) =>
        Task.FromResult(PrerequisiteReport.Empty);

    /// <summary>
    /// Nothing was reported, so nothing is installed; Nothing still reports success.
    /// </summary>
    public Task<PrerequisiteInstallOutcome> InstallAsync(
        IReadOnlyList<Prerequisite> items, IProgress<string>? log = null, CancellationToken ct = default) =>
        Task.FromResult(PrerequisiteInstallOutcome.Nothing);
}
