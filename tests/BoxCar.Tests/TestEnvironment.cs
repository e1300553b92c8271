using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace BoxCar.Tests;

/// <summary>Keeps settings, licence state and caches of every test in one scratch data dir.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void UseScratchDataDir() =>
        Environment.SetEnvironmentVariable("BOXCAR_DATA_DIR", Directory.CreateTempSubdirectory("boxcar-data").FullName);

    /// <summary>A fresh git repository with one commit, for the repo and compose jobs.</summary>
    internal static string NewGitRepo(params (string Path, string Text)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("boxcar-repo").FullName;
        foreach (var (path, text) in files)
            File.WriteAllText(Path.Combine(dir, path), text);
        Git(dir, "init", "-q", "-b", "main");
        Git(dir, "add", "-A");
        Git(dir, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "--allow-empty", "-m", "first");
        return dir;
    }

    internal static void Git(string dir, params string[] args)
    {
        using var git = Process.Start(new ProcessStartInfo("git", ["-C", dir, .. args]))!;
        git.WaitForExit();
        Assert.Equal(0, git.ExitCode);
    }
}
