using BoxCar.Core.Legacy;

namespace BoxCar.Core;

/// <summary>
/// Where BoxCar keeps its own files. The root is relocatable with BOXCAR_DATA_DIR, so a second
/// instance (or a test) keeps its settings, licence state and caches apart; otherwise it is the
/// per-user app-data folder, taking over the legacy Dockerizit folder once.
/// </summary>
public static class AppPaths
{
    public static string Root
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return LegacyMigration.ResolveDataRoot(
                LegacyEnv.Get("DATA_DIR"),
                Path.Combine(appData, "BoxCar"),
                Path.Combine(appData, LegacyNames.DataDirName));
        }
    }

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    public static string StateCacheFile => Path.Combine(Root, "state-cache.json");

    public static string LicenseFile => Path.Combine(Root, "license.json");

    public static string LogsDir => Path.Combine(Root, "logs");

    /// <summary>One folder per catalogue service, holding its rendered compose file.</summary>
    public static string ServicesDir => Path.Combine(Root, "services");

    /// <summary>~/.boxcar/bin: where the macOS per-user docker CLI is linked.</summary>
    public static string MacCliBinDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".boxcar", "bin");
}
