namespace BoxCar.Core.Licensing;

/// <summary>Server-side licence activation, validation, and deactivation.</summary>
public interface ILicenseApiClient
{
    /// <summary>
    /// Activation takes an instance name and returns the response, while validate and deactivate
    /// need the instance id.
    /// </summary>
    Task<ActivationResponse> ActivateAsync(string key, string instanceName, CancellationToken ct = default);

    Task<ValidationResponse> ValidateAsync(string key, string instanceId, CancellationToken ct = default);

    /// <summary>
    /// Returns only a success flag, so failure details are not reported to the caller.
    /// </summary>
    Task<bool> DeactivateAsync(string key, string instanceId, CancellationToken ct = default);
}
