namespace BoxCar.Engine.Windows.Wsl;

/// <summary>
/// Why WSL 2 is not usable, so that the user is shown the fix for the actual cause rather
/// than the same label for different problems.
/// </summary>
public enum WslFault
{
    /// <summary>Nothing is wrong.</summary>
    None,

    /// <summary>The Windows Subsystem for Linux optional component is not enabled.</summary>
    OptionalComponentMissing,

    /// <summary>Virtualization is unavailable; BoxCar can enable the Windows feature but not Intel VT-x / AMD-V.</summary>
    VirtualizationUnavailable,

    /// <summary>The WSL kernel component is out of date.</summary>
    KernelUpdateRequired,

    /// <summary>WSL is installed but no distribution is registered.</summary>
    NoDistributions,

    /// <summary>WSL answered negatively but the reason is not one BoxCar recognizes.</summary>
    Unknown,
}
