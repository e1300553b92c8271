namespace BoxCar.Engine.Mac.Prerequisites;

/// <summary>
/// Everything about this Mac's Docker situation that the prerequisite inventory reads, gathered
/// by probing the host and nothing else.
/// </summary>
internal sealed record MacEngineFacts(
    bool BundledRequested,
    bool HostSupported,
    bool AssetsPresent,
    bool ServiceAttached = false,
    bool RosettaInstalled = true)
{
    /// <summary>
    /// True when this process has an engine of its own: either the bundled one, or a service
    /// it is attached to.
    /// </summary>
    public bool OwnsEngine => BundledActive || ServiceAttached;

    /// <summary>
    /// Whether the bundled engine is in use: requested, supported by this host, and with all
    /// of its files present.
    /// </summary>
    public bool BundledActive => BundledRequested && HostSupported && AssetsPresent;
}
