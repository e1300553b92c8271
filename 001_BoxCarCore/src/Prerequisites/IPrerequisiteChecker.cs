namespace BoxCar.Core.Prerequisites;

/// <summary>
/// Probes for and installs the external software BoxCar needs.
///
/// <para>A platform BoxCar does not manage gets a stub that returns <see cref="PrerequisiteReport.Empty"/>.</para>
/// </summary>
public interface IPrerequisiteChecker
{
    string PlatformName { get; }
    /// <summary>
    /// An empty report has no unmet items, so the gate proceeds. Implementers that cannot restart a
    /// service keep the default TryRestartAsync, which returns false.
    /// </summary>
    Task<PrerequisiteReport> ProbeAsync(CancellationToken ct = default);

    /// <summary>
    /// Installs every item that <see cref="Prerequisite.CanInstall"/>, elevating once for the whole
    /// batch.
    /// </summary>
    Task<PrerequisiteInstallOutcome> InstallAsync(
        IReadOnlyList<Prerequisite> items, IProgress<string>? log = null, CancellationToken ct = default);

    /// <summary>
    /// Asks the platform to bring whatever was just installed up without a reboot. Optional
    /// capability — the default returns false.
    /// </summary>
    Task<bool> TryRestartAsync(CancellationToken ct = default) => Task.FromResult(false);
}
