/*
 * Builds docker command-line argument lists for compose operations. Both methods open with the
 * same global options (no ANSI colour, plain progress, a project directory), and any `-f` files
 * are placed before the subcommand so compose reads them as global options.
 */
using System.Collections.Generic;

namespace BoxCar.Core.Compose;

public static class ComposeArgs
{
    public static IReadOnlyList<string> Build(
        ComposeTarget target,
        ComposeAction action,
        IReadOnlyList<string> services,
        bool build)
    {
        var args = new List<string>
        {
            "compose", "--ansi", "never", "--progress", "plain",
            "--project-name", target.Project,
            "--project-directory", target.WorkingDir
        };
        // Each config file becomes its own `-f` pair, so two files add four arguments.
        foreach (var f in target.ConfigFiles)
        {
            args.Add("-f");
            args.Add(f);
        }
        switch (action)
        {
            case ComposeAction.Up:
                args.Add("up");
                args.Add("-d");
                if (build) args.Add("--build");
                args.Add("--wait");
                args.AddRange(services);
                break;
            // This path always builds and force-recreates the named services without their
            // dependencies, and the `build` parameter has no effect on it.
            case ComposeAction.RebuildService:
                args.Add("up");
                args.Add("-d");
                args.Add("--build");
                args.Add("--force-recreate");
                args.Add("--no-deps");
                args.AddRange(services);
                break;
            case ComposeAction.Restart:
                args.Add("restart");
                args.AddRange(services);
                break;
            // Down adds no service names and acts on the whole project.
            case ComposeAction.Down:
                args.Add("down");
                break;
        }
        return args;
    }

    /// <summary>
    /// Takes a single compose file and no project name, then ends with the same `up -d [--build]
    /// --wait` tail as Up, with no services listed.
    /// </summary>
    public static IReadOnlyList<string> BuildUpFile(string workingDir, string composeFile, bool build)
    {
        var args = new List<string>
        {
            "compose", "--ansi", "never", "--progress", "plain",
            "--project-directory", workingDir,
            "-f", composeFile,
            "up", "-d"
        };
        if (build) args.Add("--build");
        args.Add("--wait");
        return args;
    }
}
