using System;
using System.Threading;
using System.Threading.Tasks;
using BoxCar.Core.Prerequisites;

namespace BoxCar.App;

/// <summary>
/// Owns the prerequisite check behind the setup window: the latest probe and what the gate
/// decided on it.
/// </summary>
/// <remarks>
/// It is plain C# with no dependency on Avalonia or the checker's concrete implementation.
/// </remarks>
public sealed class SetupCoordinator
{
    /// <param name="checker">The platform's checker. Injected so the view never names one.</param>
    public SetupCoordinator(IPrerequisiteChecker checker)
    {
        Checker = checker;
        Report = PrerequisiteReport.Empty;
    }

    /// <summary>Who answers the probe.</summary>
    public IPrerequisiteChecker Checker { get; }

    /// <summary>The most recent probe. <see cref="PrerequisiteReport.Empty"/> before the first one returns.</summary>
    public PrerequisiteReport Report { get; private set; }

    /// <summary>What the gate decided on <see cref="Report"/>.</summary>
    public GateDecision Decision { get; private set; }

    /// <summary>
    /// Raised after each evaluation completes, on the thread that ran it.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Probes, applies a silent fix where one exists, re-probes, and decides.
    /// </summary>
    /// <remarks>
    /// After a fix the state is re-read rather than trusted.
    /// </remarks>
    public async Task<GateDecision> EvaluateAsync(CancellationToken ct = default)
    {
        // A probe that throws comes back as PrerequisiteReport.Empty rather than an exception.
        var report = await ProbeAsync(ct).ConfigureAwait(false);

        if (report.SilentlyFixable.Count > 0)
        {
            try
            {
                // The install runs with no progress reporting. Cancellation also lands in the
                // catch below and is swallowed.
                await Checker.InstallAsync(report.SilentlyFixable, log: null, ct).ConfigureAwait(false);
                // The state is probed again rather than assumed, since an install can succeed only
                // in part.
                report = await ProbeAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // A failed fix does not stop the evaluation: the earlier report is decided on.
            }
        }

        Report = report;
        // Report and Decision are both set before Changed fires, so handlers see a consistent
        // pair.
        Decision = PrerequisiteGate.Decide(report);
        Changed?.Invoke(this, EventArgs.Empty);
        return Decision;
    }

    private async Task<PrerequisiteReport> ProbeAsync(CancellationToken ct)
    {
        try
        {
            return await Checker.ProbeAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // A probe that throws has proven nothing present, so the report is empty.
            return PrerequisiteReport.Empty;
        }
    }
}
