/*
 * Builds the `repo` command and its five subcommands, each of which closes over the shared
 * CliContext and runs its body through CliApp.Guard. Every action asks ctx.Repos for data or a
 * change, then writes either JSON (when ctx.Json is set) or human-readable text to ctx.Out. The
 * lookups that can miss (remove, for and containers) write a note to ctx.Err and return exit code
 * 1 instead of output, and 0 on success.
 */
using System.CommandLine;

namespace BoxCar.Cli.Commands;

/// <summary>The repos this machine connected by itself, and the seams the container UI reads.</summary>
internal static class RepoCommands
{
    /// <summary>
    /// Hangs the repo command on the root; the subcommand factories only build arguments and
    /// actions, so nothing touches ctx.Repos until a command actually runs.
    /// </summary>
    public static void AddTo(RootCommand root, CliContext ctx)
    {
        var repo = new Command("repo", "Git repositories behind the containers, and the containers behind a repository.");
        repo.Subcommands.Add(Ls(ctx));
        repo.Subcommands.Add(Add(ctx));
        repo.Subcommands.Add(Remove(ctx));
        repo.Subcommands.Add(For(ctx));
        repo.Subcommands.Add(Containers(ctx));
        root.Subcommands.Add(repo);
    }

    private static Command Ls(CliContext ctx)
    {
        var command = new Command("ls", "Connected repositories: branch, dirty count, ahead/behind, last commit, compose projects.");

        command.SetAction((_, ct) => CliApp.Guard(ctx, async () =>
        {
            var repos = await ctx.Repos.SnapshotAsync(ct);
            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, repos);
                return;
            }

            // One row per repo: a trailing " *" marks hand-added repos, BRANCH shows "!" when
            // there is no branch but an error, DIRTY is blank at zero, and LAST COMMIT falls back
            // to the error text (or blank) when no commit sha is known.
            Output.WriteTable(ctx.Out,
                new[] { "REPO", "BRANCH", "DIRTY", "AHEAD/BEHIND", "LAST COMMIT", "PROJECTS", "PATH" },
                [.. repos.Select(r => (IReadOnlyList<string>)new[]
                {
                    r.Name + (r.IsManual ? " *" : ""),
                    r.Branch ?? (r.Error is null ? "" : "!"),
                    r.DirtyCount == 0 ? "" : r.DirtyCount.ToString(),
                    AheadBehind(r),
                    r.LastCommitSha is null ? r.Error ?? "" : $"{Short(r.LastCommitSha)} {r.LastCommitSubject}",
                    string.Join(", ", r.ComposeProjects),
                    r.Path
                })]);

            // The legend is printed only when at least one row carries the star, and only in table
            // mode because the JSON branch returned above.
            if (repos.Any(r => r.IsManual))
                ctx.Out.WriteLine("* added by hand (`boxcar repo add`)");
        }));

        return command;
    }

    private static Command Add(CliContext ctx)
    {
        var command = new Command("add", "Connect a repository by path (resolved to its git root). Nothing on disk is touched.");
        var path = new Argument<string>("path") { Description = "A directory inside the repository." };
        command.Arguments.Add(path);

        command.SetAction((r, ct) => CliApp.Guard(ctx, async () =>
        {
            // Reports the value AddManualPathAsync returns rather than the argument as typed.
            var root = await ctx.Repos.AddManualPathAsync(r.GetRequiredValue(path), ct);
            if (ctx.Json) Output.WriteJson(ctx.Out, new { path = root });
            else ctx.Out.WriteLine("connected " + root);
        }));
        return command;
    }

    private static Command Remove(CliContext ctx)
    {
        var command = new Command("remove", "Disconnect a hand-added repository. Compose-discovered ones cannot be removed; stop the project instead.");
        var path = new Argument<string>("path") { Description = "The repository root, as `boxcar repo ls` prints it." };
        command.Arguments.Add(path);

        // This action is synchronous, so both exits wrap their exit code in Task.FromResult.
        command.SetAction((r, _) => CliApp.Guard(ctx, () =>
        {
            var pathValue = r.GetRequiredValue(path);
            // A false result means the path is not among the hand-added entries; it is echoed back
            // exactly as given.
            if (!ctx.Repos.RemoveManualPath(pathValue))
            {
                ctx.Err.WriteLine("'" + pathValue + "' is not a hand-added repository.");
                return Task.FromResult(1);
            }

            if (ctx.Json) Output.WriteJson(ctx.Out, new { path = pathValue });
            else ctx.Out.WriteLine("disconnected " + pathValue);
            return Task.FromResult(0);
        }));
        return command;
    }

    private static Command For(CliContext ctx)
    {
        var command = new Command("for", "The repository a container was started from.");
        var container = new Argument<string>("container") { Description = "Container id (short or full) or name." };
        command.Arguments.Add(container);

        command.SetAction((r, ct) => CliApp.Guard(ctx, async () =>
        {
            var lookup = await ctx.Repos.RepoForContainerAsync(r.GetRequiredValue(container), ct);
            // A null Repo means no match; Note carries the reason, which goes to stderr with exit
            // code 1.
            if (lookup.Repo is null)
            {
                ctx.Err.WriteLine(lookup.Note);
                return 1;
            }

            if (ctx.Json) Output.WriteJson(ctx.Out, lookup.Repo);
            else ctx.Out.WriteLine(lookup.Repo.Path);
            return 0;
        }));
        return command;
    }

    private static Command Containers(CliContext ctx)
    {
        var command = new Command("containers", "The containers running from a repository.");
        var path = new Argument<string>("path") { Description = "Repository root path (as `boxcar repo ls` prints it)." };
        command.Arguments.Add(path);

        command.SetAction((r, ct) => CliApp.Guard(ctx, async () =>
        {
            var result = await ctx.Repos.ContainersForRepoAsync(r.GetRequiredValue(path), ct);
            // As with `repo for`, a null list signals a failed lookup and Note explains it.
            if (result.Containers is null)
            {
                ctx.Err.WriteLine(result.Note);
                return 1;
            }

            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, result.Containers);
            }
            else
            {
                Output.WriteTable(ctx.Out,
                    new[] { "NAME", "ID", "STATE", "STATUS" },
                    [.. result.Containers.Select(c => (IReadOnlyList<string>)new[] { c.Name, c.Id, c.State, c.Status })]);
            }

            return 0;
        }));

        return command;
    }

    /// <summary>
    /// Blank only when both counts are unknown; a missing side prints as 0, e.g. Ahead 2 and Behind
    /// null gives "+2/-0".
    /// </summary>
    private static string AheadBehind(Core.Git.RepoInfo r) => r.Ahead is null && r.Behind is null ? "" : $"+{r.Ahead ?? 0}/-{r.Behind ?? 0}";
    /// <summary>
    /// Keeps the first seven characters, e.g. a 40-character sha becomes its 7-character prefix;
    /// shorter strings pass through whole.
    /// </summary>
    private static string Short(string sha) => sha.Length <= 7 ? sha : sha[..7];
}
