namespace BoxCar.Core.Licensing;

/// <summary>
/// Coordinator contract the Settings tab and the first-launch flow code against. UI bindings
/// pick up mutations through <see cref="Changed"/>.
/// </summary>
public interface ILicenseService : IDisposable
{
    /// <summary>
    /// The live snapshot. Observers: bind to <see cref="Changed"/> for the push.
    /// </summary>
    LicenseState State { get; }

    /// <summary>Derived licence status.</summary>
    LicenseStatus Status { get; }

    /// <summary>True when the title bar should pulse the nag glyph.</summary>
    bool ShouldNag { get; }

    /// <summary>Raises whenever the coordinator mutates <see cref="State"/>.</summary>
    event EventHandler Changed;

    /// <summary>Records consent to the EULA.</summary>
    void AcceptEula();

    /// <summary>Records personal vs commercial use.</summary>
    void SetUsageMode(UsageMode mode);

    /// <summary>Activates <paramref name="key"/> on this install.</summary>
    Task<LicenseResult> ActivateAsync(string key, CancellationToken ct = default);

    /// <summary>Releases this install's activation and clears the stored key.</summary>
    Task<LicenseResult> DeactivateAsync(CancellationToken ct = default);

    /// <summary>Runs one revalidation pass against the stored key, if any.</summary>
    Task RevalidateAsync(CancellationToken ct = default);

    /// <summary>Starts the periodic revalidation timer.</summary>
    void StartPeriodicRevalidation();
}
