using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BoxCar.Core.Licensing;

/// <summary>
/// The minimal asynchronous surface <see cref="LicenseService"/> needs from a license server client.
/// </summary>
public interface ILicenseApiClient
{
    /// <summary>
    /// Activates a license key against a named instance (device).
    /// </summary>
    /// <param name="key">The license key.</param>
    /// <param name="instanceName">A human-readable label for this device.</param>
    /// <param name="ct">A token to cancel the call.</param>
    /// <returns>The activation result.</returns>
    Task<ActivationResponse> ActivateAsync(string key, string instanceName, CancellationToken ct = default);

    /// <summary>
    /// Re-validates a key against a previously activated instance.
    /// </summary>
    /// <param name="key">The license key.</param>
    /// <param name="instanceId">The activation id returned by <see cref="ActivateAsync"/>.</param>
    /// <param name="ct">A token to cancel the call.</param>
    /// <returns>The validation result.</returns>
    Task<ValidationResponse> ValidateAsync(string key, string instanceId, CancellationToken ct = default);

    /// <summary>
    /// Releases an activation seat so the key can be used elsewhere.
    /// </summary>
    /// <param name="key">The license key.</param>
    /// <param name="instanceId">The activation id to release.</param>
    /// <param name="ct">A token to cancel the call.</param>
    /// <returns><c>true</c> if the server confirmed deactivation; <c>false</c> otherwise.</returns>
    Task<bool> DeactivateAsync(string key, string instanceId, CancellationToken ct = default);
}

/// <summary>
/// Deterministic in-process fake for tests — no HTTP anywhere.
/// </summary>
public sealed class MockLicenseApiClient : ILicenseApiClient
{
    /// <inheritdoc />
    public Task<ActivationResponse> ActivateAsync(string key, string instanceName, CancellationToken ct = default)
    {
        ActivationResponse response = key switch
        {
            "DEV-OK" => new ActivationResponse(true, "mock-inst-1"),
            "DEV-LIMIT" => new ActivationResponse(false, null, LicenseError.ActivationLimitReached, "Activation limit reached."),
            "DEV-EXPIRED" => new ActivationResponse(false, null, LicenseError.KeyExpiredOrDisabled, "This key has expired."),
            "DEV-NET" => new ActivationResponse(false, null, LicenseError.Network, "Couldn't reach the license server."),
            _ => new ActivationResponse(false, null, LicenseError.InvalidKey, "license_key not found"),
        };
        return Task.FromResult(response);
    }

    /// <inheritdoc />
    public Task<ValidationResponse> ValidateAsync(string key, string instanceId, CancellationToken ct = default)
    {
        ValidationResponse response = key switch
        {
            "DEV-OK" => new ValidationResponse(true),
            "DEV-NET" => new ValidationResponse(false, LicenseError.Network, "Couldn't reach the license server."),
            _ => new ValidationResponse(false, LicenseError.InvalidKey, "license_key not found"),
        };
        return Task.FromResult(response);
    }

    /// <inheritdoc />
    public Task<bool> DeactivateAsync(string key, string instanceId, CancellationToken ct = default)
        => Task.FromResult(key != "DEV-NET");
}

/// <summary>
/// Real license client against the standard customer-portal license endpoints.
/// </summary>
public sealed class PolarClient : ILicenseApiClient, IDisposable
{
    /// <summary>
    /// The organization UUID; the customer-portal endpoints require it in the body.
    /// </summary>
    public static readonly string OrganizationId = "YOUR_POLAR_ORGANIZATION_ID";

    private const string ProductionBaseUrl = "https://api.polar.sh/v1/customer-portal/license-keys";
    private const string SandboxBaseUrl = "https://sandbox-api.polar.sh/v1/customer-portal/license-keys";

    // The sandbox endpoint is selected through the legacy environment switch.
    private static readonly string BaseUrl =
        Legacy.LegacyEnv.IsOn("POLAR_SANDBOX") ? SandboxBaseUrl : ProductionBaseUrl;

    // JsonSerializerDefaults.Web: camelCase property names and case-insensitive deserialization.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    /// <summary>
    /// Initializes a new instance of the <see cref="PolarClient"/> class with the default HTTP handler.
    /// </summary>
    public PolarClient()
        : this(new HttpClientHandler())
    {
    }

    /// <summary>
    /// Initializes a new instance with an injectable HTTP handler, e.g. for tests.
    /// </summary>
    /// <param name="handler">The HTTP message handler used by the internal <see cref="HttpClient"/>.</param>
    public PolarClient(HttpMessageHandler handler)
    {
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <inheritdoc />
    public async Task<ActivationResponse> ActivateAsync(string key, string instanceName, CancellationToken ct = default)
    {
        // The placeholder value is not empty, so this guard only triggers if the id is set to an
        // empty string.
        if (OrganizationId.Length == 0)
        {
            return new ActivationResponse(false, null, LicenseError.Unknown, "License server isn't configured in this build.");
        }

        var (status, doc) = await PostAsync("activate", new Dictionary<string, object?>
        {
            ["key"] = key,
            ["organization_id"] = OrganizationId,
            ["label"] = instanceName,
        }, ct).ConfigureAwait(false);

        using (doc)
        {
            // Any failure to read an id, including a non-object root or a non-string id, falls
            // through to the error mapping instead of throwing.
            if (status == HttpStatusCode.OK && doc is not null
                && doc.RootElement.TryGetProperty("id", out var idElement)
                && idElement.GetString() is { } instanceId)
            {
                // 200 alone isn't enough — a success without an id must not count as an activation seat.
                return new ActivationResponse(true, instanceId);
            }

            // With a 200 but no usable id, MapError yields Unknown, which the service reports as a
            // failed activation.
            return new ActivationResponse(false, null, MapError(status, doc), Detail(doc));
        }
    }

    /// <inheritdoc />
    public async Task<ValidationResponse> ValidateAsync(string key, string instanceId, CancellationToken ct = default)
    {
        // Returning Network rather than InvalidKey keeps an unconfigured build inside offline
        // grace instead of marking the key rejected.
        if (OrganizationId.Length == 0)
        {
            // Treated as a lost connection, never a definitive rejection.
            return new ValidationResponse(false, LicenseError.Network);
        }

        var (status, doc) = await PostAsync("validate", new Dictionary<string, object?>
        {
            ["key"] = key,
            ["organization_id"] = OrganizationId,
            ["activation_id"] = instanceId,
        }, ct).ConfigureAwait(false);

        using (doc)
        {
            if (status == HttpStatusCode.OK && doc is not null)
            {
                // This assumes the root is an object; a 200 with an array or scalar body would
                // make TryGetProperty throw.
                var keyStatus = doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() : null;

                // "granted" or a missing status counts as valid; any other status is invalid.
                return keyStatus is null or "granted"
                    ? new ValidationResponse(true)
                    : new ValidationResponse(false, LicenseError.KeyExpiredOrDisabled, $"License key is {keyStatus}.");
            }

            return new ValidationResponse(false, MapError(status, doc), Detail(doc));
        }
    }

    /// <inheritdoc />
    public async Task<bool> DeactivateAsync(string key, string instanceId, CancellationToken ct = default)
    {
        if (OrganizationId.Length == 0)
        {
            return false;
        }

        var (status, doc) = await PostAsync("deactivate", new Dictionary<string, object?>
        {
            ["key"] = key,
            ["organization_id"] = OrganizationId,
            ["activation_id"] = instanceId,
        }, ct).ConfigureAwait(false);

        // Only the status decides the result, so the parsed body is released right away.
        doc?.Dispose();

        // Both 200 and 204 count as success.
        return status is HttpStatusCode.OK or HttpStatusCode.NoContent;
    }

    private async Task<(HttpStatusCode? Status, JsonDocument? Doc)> PostAsync(
        string endpoint,
        Dictionary<string, object?> body,
        CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync($"{BaseUrl}/{endpoint}", content, ct).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonDocument? doc;
            try
            {
                // An empty body gives a null document, which callers treat like a body without the
                // expected fields.
                doc = text.Length > 0 ? JsonDocument.Parse(text) : null;
            }
            catch (JsonException)
            {
                // A non-JSON body (proxy error page, gateway HTML) is kept as a status without a document.
                doc = null;
            }
            return (response.StatusCode, doc);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // No response was received at all — unreachable, timed out, or cancelled.
            return (null, null);
        }
    }

    /// <summary>
    /// Only 404 and 422 map to InvalidKey, which the service counts as a definitive rejection; 403
    /// means the seat limit, and other statuses map to Unknown and are handled like a lost
    /// connection during revalidation.
    /// </summary>
    private static LicenseError MapError(HttpStatusCode? status, JsonDocument? doc) => status switch
    {
        HttpStatusCode.Forbidden => LicenseError.ActivationLimitReached,
        HttpStatusCode.NotFound => LicenseError.InvalidKey,
        HttpStatusCode.UnprocessableEntity => LicenseError.InvalidKey,
        null => LicenseError.Network,
        _ => LicenseError.Unknown,
    };

    /// <summary>
    /// Returns the server's detail string only when the body is an object with a string detail;
    /// otherwise the UI gets no message.
    /// </summary>
    private static string? Detail(JsonDocument? doc)
        => doc is { RootElement.ValueKind: JsonValueKind.Object }
           && doc.RootElement.TryGetProperty("detail", out var d)
           && d.ValueKind == JsonValueKind.String
            ? d.GetString()
            : null;

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();
}
