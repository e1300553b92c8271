using BoxCar.Core.Legacy;
using Microsoft.Win32;

namespace BoxCar.Engine.Windows;

/// <summary>
/// Starts BoxCar when this account signs in, through its value under HKCU\...\Run. Either
/// choice also drops the value the previous release wrote, so one login never starts two apps.
/// </summary>
public static class AutostartRegistrar
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private const string ValueName = "BoxCar";

    public static void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.DeleteValue(LegacyNames.WindowsAutostartValue, throwOnMissingValue: false);
        if (enabled && Environment.ProcessPath is { } app)
            key.SetValue(ValueName, "\"" + app + "\"");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
