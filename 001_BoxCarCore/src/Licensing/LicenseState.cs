using System.Text.Json.Serialization;

namespace BoxCar.Core.Licensing;

/// <summary>
/// The persisted trial/license/instance state, one JSON file shared by every memory/daemon identity.
/// </summary>
/// <remarks>
/// Keys are written explicitly as snake_case rather than relying on a naming policy, which makes the
/// on-disk format a deliberate, reviewable contract rather than an accident of a serializer option.
/// The license key is stored in plaintext, bound to the activation's instance id.
/// </remarks>
public sealed class LicenseState
{
    /// <summary>
    /// How this install is being paid for.
    /// </summary>
    [JsonPropertyName("mode")]
    public UsageMode Mode { get; set; }

    /// <summary>
    /// Whether the end-user license agreement has been accepted at least once.
    /// </summary>
    [JsonPropertyName("eula_accepted")]
    public bool EulaAccepted { get; set; }

    /// <summary>
    /// When the trial clock started, set the first time the user answers "commercial".
    /// </summary>
    [JsonPropertyName("trial_started_at")]
    public DateTimeOffset? TrialStartedUtc { get; set; }

    /// <summary>
    /// The license key, stored in plaintext (customer-portal issued, per-install instance-bound).
    /// </summary>
    [JsonPropertyName("license_key")]
    public string? LicenseKey { get; set; }

    /// <summary>
    /// Polar's activation id for this machine, returned at activate time and required for validate/deactivate.
    /// </summary>
    [JsonPropertyName("instance_id")]
    public string? InstanceId { get; set; }

    /// <summary>
    /// Our own label for this device; never parsed, only echoed.
    /// </summary>
    [JsonPropertyName("instance_name")]
    public string? InstanceName { get; set; }

    /// <summary>
    /// Last successful validation of an activated license; null until first validation. Gates the
    /// 14-day sustained-outage window.
    /// </summary>
    [JsonPropertyName("last_validated_at")]
    public DateTimeOffset? LastValidatedUtc { get; set; }

    /// <summary>
    /// Last definitive server response on key validity, driving the offline-grace logic.
    /// </summary>
    [JsonPropertyName("last_validation")]
    public ValidationOutcome LastValidation { get; set; }
}
