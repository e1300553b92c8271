namespace BoxCar.Core.Legacy;

/// <summary>
/// Persisted identifiers the Dockerizit to BoxCar rename intentionally keeps stable, because
/// changing them would break an installed user's in-flight work: environment overrides, saved
/// data directory, running sockets, shims, and login items.
/// </summary>
public static class LegacyNames
{
    /// <summary>Environment-variable prefix honoured everywhere the app reads env.</summary>
    public const string EnvPrefix = "DOCKERIZIT_";

    /// <summary>The app-support folder name on disk. Renaming it would strand a user's settings.</summary>
    public const string DataDirName = "Dockerizit";

    /// <summary>Hidden directory under the user's home holding the macOS engine sockets.</summary>
    public const string MacSocketDirName = ".dockerizit";

    /// <summary>Fixed docker CLI context name the app points the shared host <c>docker</c> at.</summary>
    public const string DockerContext = "dockerizit";

    /// <summary>WSL distro name and autostart task suffix.</summary>
    public const string WslDistro = "dockerizit-engine";

    /// <summary>Guest binary path inside the WSL distro; also the process name on the host.</summary>
    public const string WslGuestBinary = "/usr/local/bin/dockerizit-guest";

    /// <summary>launchd label the previous release wrote the login item under.</summary>
    public const string MacAutostartLabel = "com.zalreno.dockerizit";

    /// <summary>HKCU <c>Run</c> value the previous release wrote the login item under.</summary>
    public const string WindowsAutostartValue = "Dockerizit";

    /// <summary>The shell-profile line the CLI-shim PATH export is guarded by.</summary>
    public const string ProfileMarker = "# Added by Dockerizit:";
}
