using BoxCar.Core;
using BoxCar.Core.Legacy;

namespace BoxCar.Engine.Mac.Vm;

/// <summary>
/// Puts the docker CLI BoxCar ships (docker, and its compose and buildx plugins) on the user's
/// PATH: links in ~/.boxcar/bin, the plugins also in ~/.docker/cli-plugins where docker looks
/// for them, and one PATH line in the login shell profiles. Never throws: it runs as the engine
/// comes up, and a CLI that could not be linked must not take the engine down with it.
/// </summary>
public static class CliToolInstaller
{
    private static readonly string[] Tools = ["docker", "docker-compose", "docker-buildx"];

    private const string ProfileMarker = "# Added by BoxCar:";

    public static void Ensure()
    {
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var tool in Tools)
            {
                var shipped = Path.Combine(AppContext.BaseDirectory, tool);
                if (!File.Exists(shipped)) continue;
                Link(Path.Combine(AppPaths.MacCliBinDir, tool), shipped, replaceOthers: true);
                // A plugin another install put there (Docker Desktop's) keeps working as it is.
                if (tool != "docker")
                    Link(Path.Combine(home, ".docker", "cli-plugins", tool), shipped, replaceOthers: false);
            }

            // The previous release's block points at ~/.dockerizit/bin, which no longer exists.
            LegacyMigration.RemoveLegacyProfilePath(home);
            AddToProfile(Path.Combine(home, ".zprofile"));
            var bashProfile = Path.Combine(home, ".bash_profile");
            if (File.Exists(bashProfile)) AddToProfile(bashProfile);
        }
        catch
        {
            // BoxCar's own views do not need the CLI on PATH.
        }
    }

    private static void Link(string link, string target, bool replaceOthers)
    {
        var existing = new FileInfo(link);
        if (existing.LinkTarget == target) return;
        // A dangling link counts as nothing there.
        var works = existing.Exists && existing.ResolveLinkTarget(returnFinalTarget: true) is null or { Exists: true };
        if (works && !replaceOthers) return;
        if (existing.Exists || existing.LinkTarget is not null) existing.Delete();
        Directory.CreateDirectory(existing.DirectoryName!);
        File.CreateSymbolicLink(link, target);
    }

    /// <summary>Appends the PATH line once; a profile that already has it is left alone.</summary>
    private static void AddToProfile(string profile)
    {
        if (File.Exists(profile) && File.ReadAllText(profile).Contains(ProfileMarker, StringComparison.Ordinal)) return;
        File.AppendAllText(profile,
            $"\n{ProfileMarker} the docker CLI it ships\nexport PATH=\"$HOME/.boxcar/bin:$PATH\"\n");
    }
}
