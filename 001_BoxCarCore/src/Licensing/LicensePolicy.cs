namespace BoxCar.Core.Licensing;

/// <summary>
/// The pure function from persisted state and a clock reading to a derived <see cref="LicenseStatus"/>.
/// </summary>
/// <remarks>
/// Pure so that the entire offline/backdating matrix is testable without touching a clock or filesystem.
/// </remarks>
public static class LicensePolicy
{
    /// <summary>
    /// The length of the trial.
    /// </summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(30);

    /// <summary>
    /// How long an activated install may be unable to reach the server without its license visibly lapsing.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    /// <summary>
    /// Derives the status from state and a clock reading.
    /// </summary>
    /// <param name="state">The persisted state.</param>
    /// <param name="nowUtc">The current time, UTC.</param>
    /// <returns>The derived status.</returns>
    /// <remarks>
    /// Order of precedence: key earns <see cref="LicenseStatus.Licensed"/> only absent a definitive
    /// rejection and within the offline grace since the last validation; otherwise a trial that is still
    /// inside its window; otherwise the lapsed states. Timestamps in the future are clamped to now.
    /// </remarks>
    public static LicenseStatus Compute(LicenseState state, DateTimeOffset nowUtc)
    {
        // Personal or any other non-commercial mode short-circuits before the key or trial are
        // looked at, so a stored key has no effect here.
        if (state.Mode != UsageMode.Commercial)
        {
            return LicenseStatus.NotApplicable; // Not commercial use — nothing to gate.
        }

        if (!string.IsNullOrEmpty(state.LicenseKey) && !string.IsNullOrEmpty(state.InstanceId))
        {
            if (state.LastValidation == ValidationOutcome.Rejected)
            {
                return LicenseStatus.Invalid; // Server definitively says no.
            }

            // A last-validated time in the future is clamped to now, so backdating the clock
            // cannot stretch grace; exactly 14 days after the last validation is already expired.
            if (state.LastValidatedUtc is { } lastValidated
                && (nowUtc - Clamp(lastValidated, nowUtc)) < OfflineGrace)
            {
                return LicenseStatus.Licensed;
            }

            // A key with no validation time lands here too, which cannot happen after a successful
            // activation because activation stamps the time.
            return LicenseStatus.OfflineGraceExpired;
        }

        if (state.TrialStartedUtc is not { } trialStarted)
        {
            return LicenseStatus.TrialActive; // Never started — the first gated moment starts it.
        }

        // Example: started 30 days ago gives 30 >= 30, so expired; 29 days 23 hours is still
        // active. A future start clamps to zero elapsed.
        if ((nowUtc - Clamp(trialStarted, nowUtc)) >= TrialLength)
        {
            return LicenseStatus.TrialExpired;
        }

        return LicenseStatus.TrialActive;
    }

    /// <summary>
    /// Determines whether the "a license is required" prompt should surface for this state.
    /// </summary>
    /// <param name="state">The persisted state.</param>
    /// <param name="nowUtc">The current time, UTC.</param>
    /// <returns><c>true</c> for <see cref="LicenseStatus.TrialExpired"/>,
    /// <see cref="LicenseStatus.Invalid"/>, or <see cref="LicenseStatus.OfflineGraceExpired"/>;
    /// <c>false</c> otherwise.</returns>
    public static bool ShouldNag(LicenseState state, DateTimeOffset nowUtc)
    {
        var status = Compute(state, nowUtc);
        return status is LicenseStatus.TrialExpired
            or LicenseStatus.Invalid
            or LicenseStatus.OfflineGraceExpired;
    }

    private static DateTimeOffset Clamp(DateTimeOffset value, DateTimeOffset nowUtc)
        => value > nowUtc ? nowUtc : value;
}
