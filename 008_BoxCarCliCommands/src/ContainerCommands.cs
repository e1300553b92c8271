/*
 * Defines the container-facing subcommands (status, listings, logs, inspect, start/stop/restart,
 * exec, stats, events) and attaches them to the root command, all sharing one CliContext. Each
 * builder declares its arguments and options, then installs an action that runs inside
 * CliApp.Guard and reads parsed values from the parse result. Work goes to ctx.Engine for most
 * commands, to ctx.Backend for the image, volume and network listings, and to ctx.Stacks for exec.
 * Every action checks ctx.Json and writes either JSON through Output.WriteJson or text and tables
 * to ctx.Out, with diagnostics on ctx.Err.
 */
using System.CommandLine;
using BoxCar.Core;
using BoxCar.Core.Backends;
using BoxCar.Core.Models;
using BoxCar.Core.Operations;

namespace BoxCar.Cli.Commands;

/// <summary>Container inspection and lifecycle, framed as reads and verbs.</summary>
internal static class ContainerCommands
{
    /// <summary>The shared "which container" argument. Names are accepted as well as ids, the way docker takes them.</summary>
    private static Argument<string> ContainerArg(string description = "Container id (short or full) or name.")
        => new("container") { Description = description };

    /// <summary>
    /// Registers every subcommand on the root. Start, stop and restart come from the shared
    /// Lifecycle builder and differ only in name, help text and which engine call they make.
    /// </summary>
    public static void AddTo(RootCommand root, CliContext ctx)
    {
        root.Subcommands.Add(Status(ctx));
        root.Subcommands.Add(Ps(ctx));
        root.Subcommands.Add(Images(ctx));
        root.Subcommands.Add(Volumes(ctx));
        root.Subcommands.Add(Networks(ctx));
        root.Subcommands.Add(Logs(ctx));
        root.Subcommands.Add(Inspect(ctx));
        root.Subcommands.Add(Lifecycle(ctx, "start", "Start a stopped container.", (id, ct) => ctx.Engine.StartAsync(id, ct)));
        root.Subcommands.Add(Lifecycle(ctx, "stop", "Stop a running container.", (id, ct) => ctx.Engine.StopAsync(id, ct)));
        root.Subcommands.Add(Lifecycle(ctx, "restart", "Restart a container.", (id, ct) => ctx.Engine.RestartAsync(id, ct)));
        root.Subcommands.Add(Exec(ctx));
        root.Subcommands.Add(Stats(ctx));
        root.Subcommands.Add(Events(ctx));
    }

    private static Command Status(CliContext ctx)
    {
        Command c = new("status", "Which engine BoxCar is talking to, whether it answers, and what it holds.");
        c.SetAction((_, ct) => CliApp.Guard(ctx, async () =>
        {
            var headless = ctx.Headless;
            // Pings before anything else. When the engine does not answer, none of the listing
            // calls run, and the command reports only the endpoint and returns 1.
            var reachable = await ctx.Engine.PingAsync(ct);
            if (!reachable)
            {
                if (ctx.Json)
                {
                    // The null-conditional access means a missing Endpoint produces null endpoint
                    // and description fields instead of throwing.
                    Output.WriteJson(ctx.Out, new
                    {
                        endpoint = headless.Endpoint?.Uri.ToString(),
                        description = headless.Endpoint?.Description,
                        mock = headless.IsMock,
                        reachable = false
                    });
                }
                else
                {
                    ctx.Out.WriteLine($"engine      {Describe(headless)}");
                    ctx.Out.WriteLine("reachable   no");
                }
                return 1;
            }

            // These five listings are awaited one after another, and only their counts are
            // reported.
            var containers = await ctx.Engine.ListContainersAsync(ct);
            var images = await ctx.Engine.ListImagesAsync(ct);
            var volumes = await ctx.Engine.ListVolumesAsync(ct);
            var networks = await ctx.Engine.ListNetworksAsync(ct);
            var stacks = await ctx.Engine.ListProjectsAsync(ct);
            // Running containers are counted from the full list, so 3 running out of 5 prints
            // "containers  3/5 running".
            var running = containers.Count(i => i.IsRunning);
            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, new
                {
                    endpoint = headless.Endpoint?.Uri.ToString(),
                    description = headless.Endpoint?.Description,
                    mock = headless.IsMock,
                    reachable = true,
                    containers = new { running, total = containers.Count },
                    projects = stacks.Count,
                    images = images.Count,
                    volumes = volumes.Count,
                    networks = networks.Count
                });
                return 0;
            }
            ctx.Out.WriteLine($"engine      {Describe(headless)}");
            ctx.Out.WriteLine("reachable   yes");
            ctx.Out.WriteLine($"containers  {running}/{containers.Count} running");
            ctx.Out.WriteLine($"projects    {stacks.Count}");
            ctx.Out.WriteLine($"images      {images.Count}");
            ctx.Out.WriteLine($"volumes     {volumes.Count}");
            ctx.Out.WriteLine($"networks    {networks.Count}");
            return 0;
        }));
        return c;
    }

    /// <summary>
    /// The mock check wins over the endpoint. Otherwise the result is "uri (description)", and a
    /// null Endpoint leaves both parts empty, giving " ()".
    /// </summary>
    internal static string Describe(HeadlessBackend headless)
        => headless.IsMock
            ? "mock backend (BOXCAR_MOCK=1)"
            : $"{headless.Endpoint?.Uri} ({headless.Endpoint?.Description})";

    private static Command Ps(CliContext ctx)
    {
        Command c = new("ps", "List containers, grouped by compose project. Stopped ones included, as in the app.");
        Option<bool> running = new("--running", ["-r"]) { Description = "Only running containers." };
        c.Options.Add(running);

        c.SetAction((r, ct) => CliApp.Guard(ctx, async () =>
        {
            var all = await ctx.Engine.ListContainersAsync(ct);
            // Without --running, the unfiltered list from the engine is used as it is.
            var shown = r.GetValue(running) ? all.Where(c => c.IsRunning).ToList() : all;

            if (ctx.Json)
            {
                // JSON output is a flat list of summaries; the project grouping applies only to
                // the table.
                Output.WriteJson(ctx.Out, shown.Select(ContainerSummary.From));
                return;
            }

            List<IReadOnlyList<string>> rows = [];
            // Groups come from ContainerGrouping.Build in its own order. Within a group, rows sort
            // ordinally by compose service, or by container name when there is no service. The
            // PROJECT cell is blank for groups that are not compose projects.
            foreach (var group in ContainerGrouping.Build(shown))
            {
                foreach (var container in group.Containers.OrderBy(c => c.ComposeService ?? c.Name, StringComparer.Ordinal))
                {
                    // The PORTS cell joins only published ports with ", ", so a container with no
                    // published ports gets an empty cell.
                    rows.Add([
                        group.IsComposeProject ? group.Name : "",
                        container.ComposeService ?? "",
                        container.Name,
                        container.ShortId,
                        container.Image,
                        container.Status,
                        string.Join(", ", container.Ports.Where(p => p.IsPublished).Select(p => p.Display))
                    ]);
                }
            }
            Output.WriteTable(ctx.Out, ["PROJECT", "SERVICE", "NAME", "ID", "IMAGE", "STATUS", "PORTS"], rows);
        }));
        return c;
    }

    private static Command Images(CliContext ctx)
    {
        Command c = new("images", "List local images with tags and sizes.");
        c.SetAction((_, ct) => CliApp.Guard(ctx, async () =>
        {
            // Reads from ctx.Backend rather than ctx.Engine. Ordinal sorting compares raw
            // character codes, so "Zeta" sorts before "alpha".
            var images = await ctx.Backend.ListImagesAsync(ct);
            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, images.Select(ImageSummary.From));
                return;
            }
            Output.WriteTable(ctx.Out, ["IMAGE", "ID", "SIZE", "CREATED"],
                images.OrderBy(i => i.DisplayName, StringComparer.Ordinal)
                    .Select(i => (IReadOnlyList<string>)[i.DisplayName, i.ShortId, Output.Size(i.Size), Output.Age(i.Created)]));
        }));
        return c;
    }

    private static Command Volumes(CliContext ctx)
    {
        Command c = new("volumes", "List named volumes.");
        c.SetAction((_, ct) => CliApp.Guard(ctx, async () =>
        {
            // Sorted ordinally by name for the table; JSON keeps the order the backend returned.
            var volumes = await ctx.Backend.ListVolumesAsync(ct);
            if (ctx.Json)
            {
                // Already a small summary model; no shape worth hiding.
                Output.WriteJson(ctx.Out, volumes);
                return;
            }
            Output.WriteTable(ctx.Out, ["VOLUME", "DRIVER", "MOUNTPOINT", "CREATED"],
                volumes.OrderBy(v => v.Name, StringComparer.Ordinal)
                    .Select(v => (IReadOnlyList<string>)[v.Name, v.Driver, v.Mountpoint, Output.Age(v.Created)]));
        }));
        return c;
    }

    private static Command Networks(CliContext ctx)
    {
        Command c = new("networks", "List docker networks.");
        c.SetAction((_, ct) => CliApp.Guard(ctx, async () =>
        {
            var networks = await ctx.Backend.ListNetworksAsync(ct);
            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, networks);
                return;
            }
            // Ordering by the IsBuiltIn boolean puts false first, so user-created networks list
            // before built-in ones. Ids are cut to 12 characters, and shorter ids are kept whole.
            Output.WriteTable(ctx.Out, ["NETWORK", "ID", "DRIVER", "SCOPE"],
                networks.OrderBy(n => n.IsBuiltIn).ThenBy(n => n.Name, StringComparer.Ordinal)
                    .Select(n => (IReadOnlyList<string>)[n.Name, n.Id.Length > 12 ? n.Id[..12] : n.Id, n.Driver, n.Scope]));
        }));
        return c;
    }

    private static Command Logs(CliContext ctx)
    {
        Command c = new("logs", "Recent log lines from a container (stdout and stderr, oldest first).");
        Argument<string> container = ContainerArg();
        // Defaults to 200 lines when the option is absent; the parsed value goes to LogsAsync
        // unchanged.
        Option<int> tail = new("--tail", ["-n"])
        {
            Description = $"Trailing lines to fetch (max {2000}).",
            DefaultValueFactory = _ => 200
        };
        Option<bool> follow = new("--follow", ["-f"]) { Description = "Keep streaming new lines until interrupted." };
        c.Arguments.Add(container);
        c.Options.Add(tail);
        c.Options.Add(follow);

        c.SetAction((r, ct) => CliApp.Guard(ctx, async () =>
        {
            var id = r.GetRequiredValue(container);
            // Lines are written as they arrive. With --follow, the loop runs until the stream ends
            // or the token is cancelled. In JSON mode each line is written as its own value, not
            // collected into an array, and both streams go to ctx.Out.
            await foreach (LogLine line in ctx.Engine.LogsAsync(id, r.GetValue(tail), r.GetValue(follow), ct))
            {
                if (ctx.Json)
                {
                    Output.WriteJson(ctx.Out, line);
                    continue;
                }
                // Stderr to stderr: a piped consumer pipes what the container said, not what the tool did.
                if (line.IsStdErr)
                {
                    ctx.Err.WriteLine(line.Text);
                }
                else
                {
                    ctx.Out.WriteLine(line.Text);
                }
            }
        }));
        return c;
    }

    private static Command Inspect(CliContext ctx)
    {
        // The engine's inspect text is written unchanged, with no table or summary form.
        Command c = new("inspect", "Full docker inspect JSON for a container.");
        Argument<string> container = ContainerArg();
        c.Arguments.Add(container);
        c.SetAction((r, ct) => CliApp.Guard(ctx, async () =>
        {
            // It is docker's own JSON, so --json means the same thing here: it already is JSON.
            ctx.Out.WriteLine(await ctx.Engine.InspectAsync(r.GetRequiredValue(container), ct));
        }));
        return c;
    }

    /// <summary>
    /// Builds a command that applies one engine call to each named container. The call returns the
    /// resolved id that gets reported.
    /// </summary>
    private static Command Lifecycle(
        CliContext ctx, string name, string description,
        Func<string, CancellationToken, Task<string>> action)
    {
        Command c = new(name, description);
        // Many targets: the GUI can act on a multi-selection, so the CLI does too.
        Argument<string[]> containers = new("container")
        {
            Description = "One or more container ids or names.",
            Arity = ArgumentArity.OneOrMore
        };
        c.Arguments.Add(containers);
        // Targets are handled one at a time in argument order. If a call throws, the loop stops
        // there. Earlier successes have already printed in text mode, but the JSON summary is
        // never written.
        c.SetAction((r, ct) => CliApp.Guard(ctx, async () =>
        {
            var done = new List<string>();
            foreach (var id in r.GetRequiredValue(containers))
            {
                var resolved = await action(id, ct);
                done.Add(resolved);
                if (!ctx.Json)
                {
                    // The verb comes from appending "ed" to the command name: "start" becomes
                    // "started" and "restart" becomes "restarted", while "stop" would give
                    // "stoped", which the Replace turns into "stopped". The id is shown cut to its
                    // first 12 characters.
                    ctx.Out.WriteLine($"{name}ed {(resolved.Length > 12 ? resolved[..12] : resolved)}".Replace("stoped", "stopped"));
                }
            }
            if (ctx.Json)
            {
                // Written once after the loop, e.g. {"action":"stop","ids":[...]}, with the full
                // resolved ids rather than the shortened ones.
                Output.WriteJson(ctx.Out, new { action = name, ids = done });
            }
        }));
        return c;
    }

    private static Command Exec(CliContext ctx)
    {
        Command c = new("exec",
            "Run a command inside a running container and print its output. No shell is involved: use "
            + "`sh -lc '…'` for shell syntax. Put `--` before a command that starts with a dash.");
        Argument<string> container = ContainerArg();
        // OneOrMore means at least one word must follow the container; every remaining word
        // becomes part of the argv.
        Argument<string[]> command = new("command")
        {
            Description = "The argv to run.",
            Arity = ArgumentArity.OneOrMore
        };
        Option<string?> workdir = new("--workdir", ["-w"])
        {
            Description = "Working directory inside the container."
        };
        // Defaults to 30 seconds; the value is passed to ExecAsync together with the optional
        // working directory.
        Option<int> timeout = new("--timeout", ["-t"])
        {
            Description = $"Seconds before the command is killed (max {120}).",
            DefaultValueFactory = _ => 30
        };
        c.Arguments.Add(container);
        c.Arguments.Add(command);
        c.Options.Add(workdir);
        c.Options.Add(timeout);

        // The command's exit code is the command's own, so a failing test surfaces it rather
        // than returning 0 with the failure buried in text, which is what a script would read.
        c.SetAction(async (r, ct) => await CliApp.Guard(ctx, async () =>
        {
            var outcome = await ctx.Stacks.ExecAsync(
                r.GetRequiredValue(container), r.GetRequiredValue(command),
                r.GetValue(workdir), r.GetValue(timeout), ct);
            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, outcome);
                // A missing exit code is reported as 1, so an outcome without a code never reads
                // as success.
                return outcome.ExitCode ?? 1;
            }
            ctx.Out.Write(outcome.Output);
            // Adds a newline only when there is output that lacks one, so empty output prints
            // nothing and the next shell prompt starts on its own line.
            if (outcome.Output.Length > 0 && !outcome.Output.EndsWith('\n'))
            {
                ctx.Out.WriteLine();
            }
            // The truncation and timeout notes go to ctx.Err, which keeps stdout limited to the
            // command's own output.
            if (outcome.Truncated)
            {
                ctx.Err.WriteLine("(output truncated)");
            }
            if (outcome.TimedOut)
            {
                ctx.Err.WriteLine("(timed out)");
            }
            return outcome.ExitCode ?? 1;
        }));
        return c;
    }

    private static Command Stats(CliContext ctx)
    {
        Command c = new("stats", "Sample a running container's CPU and memory use.");
        Argument<string> container = ContainerArg();
        Option<int> samples = new("--samples", ["-s"])
        {
            Description = $"Samples to take, about a second apart (max {10}).",
            DefaultValueFactory = _ => 3
        };
        c.Arguments.Add(container);
        c.Options.Add(samples);
        c.SetAction((r, ct) => CliApp.Guard(ctx, async () =>
        {
            // A null result means no stats were available, which this command reports as the
            // container not running, with exit code 1.
            var stats = await ctx.Engine.StatsAsync(r.GetRequiredValue(container), r.GetValue(samples), ct);
            if (stats is null)
            {
                ctx.Err.WriteLine("no stats — the container is not running");
                return 1;
            }
            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, stats);
                return 0;
            }
            // One row per sample. CPU is shown with one decimal, so 12.345 prints as "12.3", and
            // memory is shown in whole MB as given.
            Output.WriteTable(ctx.Out, ["TIME", "CPU %", "MEM USED"],
                stats.Samples.Select(s => (IReadOnlyList<string>)[
                    Output.Clock(s.Time), s.CpuPercent.ToString("0.0"), $"{s.MemUsedMb} MB"]));
            // The closing line uses the totals on the stats object, not the last sample row.
            ctx.Out.WriteLine($"memory {stats.MemUsedMb} / {stats.MemLimitMb} MB ({stats.MemPercent:0.0}%)");
            return 0;
        }));
        return c;
    }

    private static Command Events(CliContext ctx)
    {
        Command c = new("events", "Engine events (starts, dies, health changes, OOM kills), oldest first.");
        Option<int> since = new("--since")
        {
            Description = $"How far back to look, in seconds (max {3600}).",
            DefaultValueFactory = _ => 300
        };
        Option<string?> container = new("--container", ["-c"])
        {
            Description = "Only events for this container id or name."
        };
        Option<bool> follow = new("--follow", ["-f"])
        {
            Description = "After the recent window, keep printing new events until interrupted."
        };
        c.Options.Add(since);
        c.Options.Add(container);
        c.Options.Add(follow);

        c.SetAction((r, ct) => CliApp.Guard(ctx, async () =>
        {
            // The recent window is fetched first, passing --since and the raw --container value to
            // the engine. In JSON mode the whole window is written as one value, and any followed
            // events come after it as separate values.
            var events = await ctx.Engine.RecentEventsAsync(r.GetValue(since), r.GetValue(container), ct);
            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, events);
            }
            else if (events.Count == 0 && !r.GetValue(follow))
            {
                // This placeholder appears only when not following. When following, an empty
                // window still prints the table header before streaming starts.
                ctx.Out.WriteLine("(no events in that window)");
            }
            else
            {
                Output.WriteTable(ctx.Out, ["TIME", "TYPE", "ACTION", "NAME", "EXIT"],
                    events.Select(e => (IReadOnlyList<string>)[
                        Output.Clock(e.Time), e.Type, e.Action, e.Name ?? "", e.ExitCode ?? ""]));
            }
            // Without --follow, the command ends after the recent window.
            if (!r.GetValue(follow))
            {
                return;
            }

            // Resolve the filter once, so a name or short id matches its full id below.
            var wanted = r.GetValue(container);
            // An empty or absent filter leaves only as null, which lets every streamed event
            // through.
            var only = string.IsNullOrEmpty(wanted) ? null : await ctx.Engine.ResolveAsync(wanted!, ct);
            await foreach (DockerEvent ev in ctx.Engine.WatchEventsAsync(ct))
            {
                // Streamed events are matched against the resolved id exactly; there is no name or
                // prefix matching at this point.
                if (only is not null && ev.ActorId != only)
                {
                    continue;
                }
                // Missing attributes become empty strings, so they do not have to be handled as
                // null further down.
                var name = ev.Attributes.TryGetValue("name", out var n) ? n : "";
                var exitCode = ev.Attributes.TryGetValue("exitCode", out var x) ? x : "";
                if (ctx.Json)
                {
                    Output.WriteJson(ctx.Out,
                        new EventSummary(ev.Time, ev.Type, ev.Action, name, exitCode));
                    continue;
                }
                // Fields are separated by two spaces. TrimEnd drops the trailing separators left
                // when the name or exit code is empty, so a start event prints as "time  container
                // start  web" with nothing after it.
                ctx.Out.WriteLine($"{Output.Clock(ev.Time)}  {ev.Type}  {ev.Action}  {name}  {exitCode}".TrimEnd());
            }
        }));
        return c;
    }
}
