/*
 * Builds the `project` command tree. `ls` and `logs` read through `ctx.Engine`. `up`, `restart`
 * and `down` share one factory that adds the optional service list and `--build` only where the
 * action allows them. `rebuild` is built separately for exactly one service and always builds.
 * Every mutating command goes through `RunAsync`, which forwards to `ctx.Stacks.ComposeAsync` and
 * prints the outcome. In that output the echoed command line and notes go to stderr and compose
 * output goes to stdout.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using BoxCar.Core.Compose;
using BoxCar.Core.Operations;

namespace BoxCar.Cli.Commands;

/// <summary>
/// <c>boxcar project …</c> — compose projects: read them, and bring whole
/// projects or individual services up, down, restart, or rebuilt.
/// </summary>
internal static class ProjectCommands
{
    public static void AddTo(RootCommand root, CliContext ctx)
    {
        var project = new Command("project", "Compose projects: list them, read their logs, bring them up or down by name.");
        project.Subcommands.Add(Ls(ctx));
        project.Subcommands.Add(Logs(ctx));
        // Each compose subcommand carries its own default timeout: 300 seconds for up and rebuild,
        // 120 for restart and down.
        project.Subcommands.Add(Compose(ctx, "up", "Start (or recreate) a project's services, optionally rebuilding images first.", ComposeAction.Up, allowServices: true, allowBuild: true, defaultTimeout: 300));
        project.Subcommands.Add(Compose(ctx, "restart", "Restart a project's services without rebuilding.", ComposeAction.Restart, allowServices: true, allowBuild: false, defaultTimeout: 120));
        project.Subcommands.Add(Rebuild(ctx));
        // `down` takes only the project name: no service list, no `--build`.
        project.Subcommands.Add(Compose(ctx, "down", "Stop and remove a project's containers and network. Volumes and images are never removed.", ComposeAction.Down, allowServices: false, allowBuild: false, defaultTimeout: 120));
        root.Subcommands.Add(project);
    }

    private static Argument<string> ProjectArg() => new("project") { Description = "Compose project name (see `boxcar project ls`)." };

    /// <summary>
    /// ZeroOrMore arity lets the list be empty, which callers treat as "all services".
    /// </summary>
    private static Argument<string[]> ServicesArg(string description) => new("service")
    {
        Description = description,
        Arity = ArgumentArity.ZeroOrMore,
    };

    private static Command Ls(CliContext ctx)
    {
        var ls = new Command("ls", "List compose projects with their services and running counts.");
        ls.SetAction((_, ct) => CliApp.Guard(ctx, async () =>
        {
            var rows = await ctx.Engine.ListProjectsAsync(ct);
            if (ctx.Json) { Output.WriteJson(ctx.Out, rows); return; }
            Output.WriteTable(ctx.Out,
                new[] { "PROJECT", "RUNNING", "SERVICES", "WORKING DIR" },
                rows.Select(p => (IReadOnlyList<string>)new[] { p.Name, $"{p.Running}/{p.Total}", string.Join(", ", p.Services), p.WorkingDir ?? "" }));
        }));
        return ls;
    }

    private static Command Logs(CliContext ctx)
    {
        var logs = new Command("logs", "Recent logs from every service in a project, prefixed by service name.");
        var project = ProjectArg();
        var services = ServicesArg("Services to include; omit for all.");
        // Defaults to 100 lines per service; the value is passed to the engine as given.
        var tail = new Option<int>("--tail", "-n") { Description = "Lines per service (max 500).", DefaultValueFactory = _ => 100 };
        logs.Arguments.Add(project);
        logs.Arguments.Add(services);
        logs.Options.Add(tail);
        logs.SetAction((r, ct) => CliApp.Guard(ctx, async () =>
        {
            var all = await ctx.Engine.ProjectLogsAsync(r.GetRequiredValue(project), r.GetValue(services), r.GetValue(tail), ct);
            if (ctx.Json) { Output.WriteJson(ctx.Out, all); return; }
            // The widest service name sets the column. For example, with "db" and "web" the width
            // is 3, so lines read "db  | …" and "web | …".
            var width = all.Max(s => s.Service.Length);
            foreach (var svc in all)
            {
                // A service with no lines still gets one row, so it is visibly present in the
                // output.
                if (svc.Lines.Count == 0)
                    ctx.Out.WriteLine(svc.Service.PadRight(width) + " | (no log output)");
                foreach (var line in svc.Lines)
                    ctx.Out.WriteLine(svc.Service.PadRight(width) + " | " + (line.IsStdErr ? "ERR " : "") + line.Text);
            }
        }));
        return logs;
    }

    private static Command Compose(CliContext ctx, string name, string description, ComposeAction action, bool allowServices, bool allowBuild, int defaultTimeout)
    {
        var cmd = new Command(name, description);
        var project = ProjectArg();
        var services = ServicesArg("Services to act on; omit for the whole project.");
        var build = new Option<bool>("--build") { Description = "Rebuild images before starting." };
        var timeout = TimeoutOption(defaultTimeout);
        cmd.Arguments.Add(project);
        // The service argument and `--build` option are registered only when allowed. The action
        // then skips reading them (null services, build false) instead of querying an unregistered
        // symbol.
        if (allowServices) cmd.Arguments.Add(services);
        if (allowBuild) cmd.Options.Add(build);
        cmd.Options.Add(timeout);
        cmd.SetAction((r, ct) => CliApp.Guard(ctx, () => RunAsync(
            ctx, r.GetRequiredValue(project), allowServices ? r.GetValue(services) : null, action,
            build: allowBuild && r.GetValue(build), r.GetValue(timeout), defaultTimeout, ct)));
        return cmd;
    }

    private static Command Rebuild(CliContext ctx)
    {
        var rebuild = new Command("rebuild", "Rebuild one service's image and recreate just that container, leaving its dependencies running.");
        var project = ProjectArg();
        var service = new Argument<string>("service") { Description = "The service to rebuild." };
        var timeout = TimeoutOption(300);
        rebuild.Arguments.Add(project);
        rebuild.Arguments.Add(service);
        rebuild.Options.Add(timeout);
        rebuild.SetAction((r, ct) => CliApp.Guard(ctx, () => RunAsync(
            ctx, r.GetRequiredValue(project), new[] { r.GetRequiredValue(service) }, ComposeAction.RebuildService,
            build: true, r.GetValue(timeout), defaultTimeout: 300, ct)));
        return rebuild;
    }

    private static Option<int> TimeoutOption(int defaultSeconds) => new("--timeout", "-t")
    {
        Description = $"Seconds before the operation is abandoned (default {defaultSeconds}, max 900).",
        DefaultValueFactory = _ => defaultSeconds,
    };

    private static async Task<int> RunAsync(
        CliContext ctx, string project, string[]? services, ComposeAction action,
        bool build, int timeout, int defaultTimeout, CancellationToken ct)
    {
        // Both the user's timeout and the command's default are forwarded, so the stack layer can
        // tell them apart.
        var outcome = await ctx.Stacks.ComposeAsync(project, services, action, build, timeout, defaultTimeout, ct);

        if (ctx.Json)
        {
            Output.WriteJson(ctx.Out, outcome);
            // A missing exit code is reported as failure (1).
            return outcome.ExitCode ?? 1;
        }

        // The echoed command goes to stderr, which keeps stdout limited to the compose output
        // itself. It prints as "$ <argv joined by spaces>   (in <working dir>)".
        ctx.Err.WriteLine($"$ {string.Join(' ', outcome.Argv)}{"   " + $"(in {outcome.WorkingDir})"}");
        ctx.Out.Write(outcome.Output);
        // Adds a newline only when the output is non-empty and lacks a trailing one, so the shell
        // prompt starts on a fresh line.
        if (outcome.Output.Length > 0 && !outcome.Output.EndsWith('\n')) ctx.Out.WriteLine();
        if (outcome.Truncated) ctx.Err.WriteLine("(output truncated)");
        if (outcome.Note is { } note) ctx.Err.WriteLine(note);
        return outcome.ExitCode ?? 1;
    }
}
