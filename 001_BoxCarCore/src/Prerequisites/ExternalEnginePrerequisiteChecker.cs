/*
 * Reports a user-chosen engine as one Recommended prerequisite, Satisfied only when an endpoint is
 * configured and answers the probe. ProbeAsync runs the probe on a task and passes the outcome to
 * Describe, and InstallAsync never changes anything.
 */
namespace BoxCar.Core.Prerequisites;

/// <summary>
/// Prerequisite checking for a user-chosen engine. BoxCar did not create such an engine and must
/// not treat itself as responsible for installing, elevating or restarting it.
/// </summary>
public sealed class ExternalEnginePrerequisiteChecker(DockerEndpoint? endpoint) : IPrerequisiteChecker
{
    public const string EngineId = "external-engine";

    public string PlatformName => "external engine";

    /// <summary>
    /// With no endpoint the &amp;&amp; skips EndpointProbe.Answers entirely, and Describe takes its
    /// null branch.
    /// </summary>
    public Task<PrerequisiteReport> ProbeAsync(CancellationToken ct = default) =>
        Task.Run(() => new PrerequisiteReport(
            [Describe(endpoint, endpoint is not null && EndpointProbe.Answers(endpoint.Uri))]), ct);

    /// <summary>
    /// The probe result comes in as a parameter, so the item built here depends only on these two
    /// arguments.
    /// </summary>
    internal static Prerequisite Describe(DockerEndpoint? endpoint, bool answers)
    {
        string name = EngineProducts.DisplayName(EngineProducts.Identify(endpoint?.Uri));
        if (endpoint is null)
            return new()
            {
                Id = EngineId, Title = name, Importance = PrerequisiteImportance.Recommended,
                State = PrerequisiteState.Missing,
                Detail = "The engine chosen in Settings was not found. Choose BoxCar's engine in Settings to use BoxCar's own."
            };

        // Recommended importance means a Missing engine never makes the item block, whatever the
        // probe said.
        return new()
        {
            Id = EngineId, Title = name, Importance = PrerequisiteImportance.Recommended,
            State = answers ? PrerequisiteState.Satisfied : PrerequisiteState.Missing,
            Detail = answers
                ? $"{name} answers at {endpoint.Uri}."
                : $"{name} is not running at {endpoint.Uri}. BoxCar starts it where it can, or choose BoxCar's engine in Settings.",
        };
    }

    /// <summary>
    /// CanInstall is never set on this item, so there is nothing to run and the result is the
    /// successful Nothing outcome.
    /// </summary>
    public Task<PrerequisiteInstallOutcome> InstallAsync(
        IReadOnlyList<Prerequisite> items, IProgress<string>? log = null, CancellationToken ct = default) =>
        Task.FromResult(PrerequisiteInstallOutcome.Nothing);
}
