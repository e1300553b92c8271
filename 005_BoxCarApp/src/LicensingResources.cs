using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BoxCar.Core.Licensing;

namespace BoxCar.App;

/// <summary>
/// Where the licensing flows look: the website pages, and the bundled EULA. On macOS
/// the EULA ships inside the .app at Resources/EULA.md; elsewhere it is looked up beside
/// the app, and the public site copy is the fallback.
/// </summary>
public static class LicensingResources
{
    public const string BuyUrl     = "https://store.example/products/boxcar/buy";
    public const string ProductUrl = "https://store.example/products/boxcar";
    public const string EulaUrl    = "https://store.example/products/boxcar/eula";

    /// <summary>
    /// Checked in order: beside the binary, then the macOS bundle Resources folder one level up;
    /// null when neither exists.
    /// </summary>
    public static string? FindEula() => new[]
    {
        Path.Combine(AppContext.BaseDirectory, "EULA.md"),
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "EULA.md")),
    }.FirstOrDefault(File.Exists);

    /// <summary>
    /// Falls back to the public site copy when no bundled EULA file is found.
    /// </summary>
    public static void OpenEula() => OpenExternal(FindEula() ?? EulaUrl);

    public static void OpenBuyPage() => OpenExternal(BuyUrl);

    /// <summary>User copy for a failed activation. A bad-request message that starts with
    /// "Enter" passes through as Core worded it; other failures get fixed wording.</summary>
    public static string DescribeActivationFailure(LicenseResult result) => result.Error switch
    {
        LicenseError.InvalidKey when result.Message is { Length: > 0 } m
            && m.StartsWith("Enter", System.StringComparison.Ordinal) => m,
        LicenseError.InvalidKey => "That key wasn't recognized — check for typos.",
        LicenseError.ActivationLimitReached => "This key is activated on the maximum number of machines — deactivate one first.",
        LicenseError.KeyExpiredOrDisabled => "This key has expired or been disabled.",
        LicenseError.Network => "Couldn't reach the license server — check your connection.",
        _ => result.Message ?? "Activation failed — please try again.",
    };

    /// <summary>Opens a file or URL with the OS default handler.</summary>
    public static void OpenExternal(string pathOrUrl)
    {
        // UseShellExecute is required for a bare path or URL to open with the OS default handler.
        try { Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true }); }
        catch { /* no handler registered — nothing to do */ }
    }
}
