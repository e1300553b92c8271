using Microsoft.Win32;

namespace BoxCar.Engine.Windows.HyperV;

/// <summary>
/// Reading and registering BoxCar's hvsock service GUID.
///
/// A hvsock service has to be listed in Windows' GuestCommunicationServices key, keyed by its
/// GUID, before a guest can be reached on it.
///
/// Windows-only. Callers outside it must not touch these members.
/// </summary>
public static class HvSockRegistry
{
    private const string BaseKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization\GuestCommunicationServices";

    /// <summary>
    /// The hvsock service BoxCar's Docker engine listens on, derived from its VSOCK port.
    /// </summary>
    public static Guid ServiceId => HyperVEndPoint.ServiceIdForVsockPort(62373);

    /// <summary>True if Windows already knows about BoxCar's hvsock service.</summary>
    public static bool IsServiceRegistered()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // :D formats the GUID with hyphens and without braces, the key-name form this lookup
            // and RegisterService share.
            using var key = Registry.LocalMachine.OpenSubKey($@"{BaseKey}\{ServiceId:D}");
            return key is not null;
        }
        catch { return false; } // unreadable registry is not confirmation the service is registered
    }

    /// <summary>
    /// Adds BoxCar's hvsock service to GuestCommunicationServices. Needs elevation, which is why this
    /// runs inside BoxCar.FirstRunSetup.exe and not the unprivileged app.
    /// </summary>
    public static void RegisterService()
    {
        // CreateSubKey opens an existing key, so registering twice leaves one entry.
        using var key = Registry.LocalMachine.CreateSubKey($@"{BaseKey}\{ServiceId:D}");
        key.SetValue("ElementName", "BoxCar");
    }
}
