namespace BoxCar.Core.Licensing;

/// <summary>
/// The result of an activation or deactivation call.
/// </summary>
/// <param name="Activated">Whether this install now holds an activation seat.</param>
/// <param name="InstanceId">Polar's activation id, valid only when <paramref name="Activated"/> is true.</param>
/// <param name="Error">Why a failed call failed; set only when <paramref name="Activated"/> is false.</param>
/// <param name="Message">A short human-readable reason for UI display.</param>
public sealed record ActivationResponse(bool Activated, string? InstanceId, LicenseError Error = LicenseError.None, string? Message = null);

/// <summary>
/// The result of a key/activation validation call.
/// </summary>
/// <param name="Valid">Whether the license is currently valid for this install.</param>
/// <param name="Error">The condition behind <paramref name="Valid"/> being false.</param>
/// <param name="Message">A short human-readable reason for UI display.</param>
public sealed record ValidationResponse(bool Valid, LicenseError Error = LicenseError.None, string? Message = null);

/// <summary>
/// The result of a user-initiated action (activate, deactivate), shaped for the license UI.
/// </summary>
/// <param name="Success">Whether the action completed.</param>
/// <param name="Error">Why the action failed; set only when <paramref name="Success"/> is false.</param>
/// <param name="Message">A short human-readable reason for UI display.</param>
public sealed record LicenseResult(bool Success, LicenseError Error = LicenseError.None, string? Message = null);
