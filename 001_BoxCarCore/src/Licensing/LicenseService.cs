using System.Runtime.InteropServices;

namespace BoxCar.Core.Licensing;

/// <summary>
/// The shared façade the gate, the nag prompt, and the settings UI all use, backed by
/// <see cref="LicenseStateStore"/> and an <see cref="ILicenseApiClient"/>.
/// </summary>
public sealed class LicenseService : ILicenseService, IDisposable
{
    private readonly LicenseStateStore _store;
    private readonly ILicenseApiClient _api;
    private readonly Func<DateTimeOffset> _clock;
    private Timer? _revalidationTimer;

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseService"/> class.
    /// </summary>
    /// <param name="store">The state store; pass one pointed at the test path for isolation.</param>
    /// <param name="api">The license API client.</param>
    /// <param name="clock">The clock; defaults to <see cref="DateTimeOffset.UtcNow"/>, injectable for tests.</param>
    public LicenseService(LicenseStateStore store, ILicenseApiClient api, Func<DateTimeOffset>? clock = null)
    {
        _store = store;
        _api = api;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public LicenseState State => _store.Current;

    /// <inheritdoc />
    public LicenseStatus Status => LicensePolicy.Compute(State, _clock());

    /// <inheritdoc />
    public bool ShouldNag => LicensePolicy.ShouldNag(State, _clock());

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public void AcceptEula()
    {
        if (State.EulaAccepted)
        {
            return;
        }

        _store.Update(s => s.EulaAccepted = true);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void SetUsageMode(UsageMode mode)
    {
        _store.Update(s =>
        {
            s.Mode = mode;
            if (mode == UsageMode.Commercial)
            {
                // Only the first switch to commercial starts the clock; switching away and back
                // keeps the original start, so the trial cannot be reset this way.
                s.TrialStartedUtc ??= _clock();
            }
        });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Activates the given license key against this install.
    /// </summary>
    /// <param name="key">The license key, issued by the customer portal; leading/trailing whitespace is trimmed.</param>
    /// <param name="ct">A token to cancel the network call.</param>
    /// <returns>A <see cref="LicenseResult"/> describing the outcome, suitable for UI display.</returns>
    public async Task<LicenseResult> ActivateAsync(string key, CancellationToken ct = default)
    {
        key = key.Trim();
        if (key.Length == 0)
        {
            return new LicenseResult(false, LicenseError.InvalidKey, "Enter a license key.");
        }

        var instanceName = BuildInstanceName();
        var response = await _api.ActivateAsync(key, instanceName, ct).ConfigureAwait(false);
        // A success without an instance id is treated as failure, because validate and deactivate
        // both need the id.
        if (!response.Activated || response.InstanceId is null)
        {
            return new LicenseResult(false, response.Error, response.Message);
        }

        // Activation forces commercial mode and marks the key valid now, so the offline-grace
        // window starts at activation time.
        _store.Update(s =>
        {
            s.Mode = UsageMode.Commercial;
            s.LicenseKey = key;
            s.InstanceId = response.InstanceId;
            s.InstanceName = instanceName;
            s.LastValidatedUtc = _clock();
            s.LastValidation = ValidationOutcome.Valid;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        return new LicenseResult(true);
    }

    /// <summary>
    /// Releases this install's activation seat, then clears the locally stored key regardless of network outcome.
    /// </summary>
    /// <param name="ct">A token to cancel the network call.</param>
    /// <returns>A <see cref="LicenseResult"/> reporting success; a deactivation failure never blocks local reset.</returns>
    public async Task<LicenseResult> DeactivateAsync(CancellationToken ct = default)
    {
        var key = State.LicenseKey;
        var instanceId = State.InstanceId;
        // The remote call is skipped when either value is missing, yet the local fields are still
        // cleared below.
        if (key is not null && instanceId is not null)
        {
            try
            {
                await _api.DeactivateAsync(key, instanceId, ct).ConfigureAwait(false);
            }
            catch
            {
                // Local-only reset still proceeds; a failed remote deactivation is not a user-facing stop.
            }
        }

        // TrialStartedUtc and Mode are left untouched, so after deactivation a commercial install
        // falls back to its original trial, which may already be expired.
        _store.Update(s =>
        {
            s.LicenseKey = null;
            s.InstanceId = null;
            s.InstanceName = null;
            s.LastValidatedUtc = null;
            s.LastValidation = ValidationOutcome.Unknown;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        return new LicenseResult(true);
    }

    /// <summary>
    /// Re-validates a stored license key against the server, updating offline-grace timing on a proven-valid answer.
    /// </summary>
    /// <param name="ct">A token to cancel the network call.</param>
    /// <returns>A task that completes when validation finishes; no value is returned.</returns>
    public async Task RevalidateAsync(CancellationToken ct = default)
    {
        var key = State.LicenseKey;
        var instanceId = State.InstanceId;
        if (key is null || instanceId is null)
        {
            return;
        }

        var response = await _api.ValidateAsync(key, instanceId, ct).ConfigureAwait(false);
        if (response.Valid)
        {
            _store.Update(s =>
            {
                s.LastValidatedUtc = _clock();
                s.LastValidation = ValidationOutcome.Valid;
            });
        }
        else if (response.Error is LicenseError.InvalidKey or LicenseError.KeyExpiredOrDisabled)
        {
            // Only a rejection driven by the server itself; every other error still reads as a lost connection.
            _store.Update(s => s.LastValidation = ValidationOutcome.Rejected);
        }
        else
        {
            // No state changed, so Changed is not raised.
            return;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Begins the app-lifetime revalidation cadence: 15 seconds after the first call, then every 24 hours.
    /// </summary>
    /// <remarks>
    /// Idempotent — safe to call at startup; calling it while a timer is already running is a no-op.
    /// </remarks>
    public void StartPeriodicRevalidation()
    {
        // The callback discards the task, so an exception thrown by RevalidateAsync is not
        // observed here; ticks never pass a cancellation token.
        _revalidationTimer ??= new Timer(
            _ => _ = RevalidateAsync(),
            state: null,
            TimeSpan.FromSeconds(15),
            TimeSpan.FromHours(24));
    }

    private static string BuildInstanceName()
    {
        var name = Environment.MachineName + " \u00b7 " + RuntimeInformation.OSDescription;
        // Capped at 90 characters before it is sent as the activation label.
        return name.Length > 90 ? name[..90] : name;
    }

    /// <inheritdoc />
    public void Dispose() => _revalidationTimer?.Dispose();
}
