/*
 * Runs one machine check and reports it either as a single JSON object or as aligned text lines
 * and tables. It pings the engine, picks a prerequisite checker from the headless backend and
 * saved settings, and probes it. It also looks for a docker CLI and git, reads the engine choice
 * and lists other discovered endpoints. The exit code follows one rule in both output modes: 0
 * only when the engine answered and no prerequisite blocks setup.
 */
using System.CommandLine;
using BoxCar.Core;
using BoxCar.Core.Backends;
using BoxCar.Core.Prerequisites;
using BoxCar.Core.Git;

namespace BoxCar.Cli.Commands;

/// <summary>
/// <c>boxcar doctor</c> — the machine check the desktop gate does, flattened
/// into one command: engine, reachability, docker CLI, git, and what setup
/// would ask for.
/// </summary>
internal static class DoctorCommand
{
    public static void AddTo(RootCommand root, CliContext ctx)
    {
        var doctor = new Command("doctor", "Check the machine: engine endpoint, reachability, docker CLI, git, and what the setup gate would ask for.");
        // The whole action runs inside CliApp.Guard, and the int it returns becomes the process
        // exit code.
        doctor.SetAction(async (_, ct) => await CliApp.Guard(ctx, async () =>
        {
            var headless = ctx.Headless;

            var reachable = false;
            string? failure = null;
            // A failed ping is not fatal. `reachable` stays false and the innermost exception's
            // message is kept, so the text output can tell a plain "no" from "no — reason".
            try { reachable = await ctx.Engine.PingAsync(ct); }
            catch (Exception e) { failure = e.GetBaseException().Message; }

            // Choose the checker before probing; which checks appear in `report` depends on
            // backend kind, OS and saved settings.
            var checker = Checker(headless, ctx.Settings.Current);

            var report = await checker.ProbeAsync(ct);
            // `Try` turns any exception from locating the docker binary into null, which prints as
            // "not found" or a JSON null.
            var docker = Try(() => DockerCliLocator.DockerBinary);
            // The git probe runs `git --version` in the current directory. Only a successful run
            // contributes its trimmed stdout; anything else reports git as missing.
            var git = await GitCli.RunAsync(Environment.CurrentDirectory, "--version", ct);

            // The user's explicit choice, and the alternative endpoints visible
            // regardless of it.
            var choice = EngineSelection.Effective(ctx.Settings.Current);
            // A mock backend skips discovery entirely, so no real endpoints are probed and the
            // "other engines" list is empty.
            var others = headless.IsMock ? Array.Empty<DiscoveredEngine>() : await DockerEndpointLocator.DiscoverAsync(ct);

            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, new
                {
                    platform = checker.PlatformName,
                    engine = headless.Endpoint?.Uri.ToString(),
                    engineDescription = headless.Endpoint?.Description,
                    mock = headless.IsMock,
                    engineKind = headless.Kind.ToString(),
                    engineChoice = choice,
                    otherEngines = others.Select(e => new { product = e.ProductName, endpoint = e.Endpoint.Uri.ToString(), description = e.Endpoint.Description, running = e.IsLive }),
                    reachable,
                    failure,
                    dockerCli = docker,
                    git = git.Success ? git.StdOut.Trim() : null,
                    dataDir = AppPaths.Root,
                    settingsFile = AppPaths.SettingsFile,
                    needsAttention = report.IsBlocked,
                    checks = report.Items.Select(i => new { i.Id, i.Title, importance = i.Importance.ToString(), state = i.State.ToString(), i.Detail, i.CanInstall, i.NeedsElevation, i.ManualCommand, i.HelpUrl }),
                });
                // Both conditions must hold for exit code 0. For example, a reachable engine with
                // a blocking prerequisite still returns 1.
                return reachable && !report.IsBlocked ? 0 : 1;
            }

            ctx.Out.WriteLine("platform    " + checker.PlatformName);
            ctx.Out.WriteLine("engine      " + ContainerCommands.Describe(headless));
            ctx.Out.WriteLine("choice      " + choice + " (boxcar config set engine-choice bundled|auto|<endpoint>)");
            // Three outcomes: "yes", "no" when the ping returned false without throwing, and "no —
            // message" when it threw.
            ctx.Out.WriteLine("reachable   " + (reachable ? "yes" : failure is null ? "no" : "no — " + failure));
            ctx.Out.WriteLine("docker cli  " + (docker ?? "not found"));
            ctx.Out.WriteLine("git         " + (git.Success ? git.StdOut.Trim() : "not found"));
            ctx.Out.WriteLine("data dir    " + AppPaths.Root);
            // The path is shown even when the file does not exist, in which case the note says
            // defaults are in use.
            ctx.Out.WriteLine("settings    " + AppPaths.SettingsFile + (File.Exists(AppPaths.SettingsFile) ? "" : " (defaults; not written yet)"));
            // The other-engines table is printed only when discovery found something.
            if (others.Count > 0)
            {
                ctx.Out.WriteLine();
                Output.WriteTable(ctx.Out,
                    new[] { "OTHER ENGINE", "STATE", "ENDPOINT" },
                    others.Select(e => (IReadOnlyList<string>)new[] { e.ProductName, e.IsLive ? "running" : "not running", e.Endpoint.Uri.ToString() }));
            }

            if (report.Items.Count > 0)
            {
                ctx.Out.WriteLine();
                Output.WriteTable(ctx.Out,
                    new[] { "CHECK", "STATE", "DETAIL" },
                    report.Items.Select(i => (IReadOnlyList<string>)new[] { i.Title + (i.Importance == PrerequisiteImportance.Recommended ? " (optional)" : ""), i.State.ToString().ToLowerInvariant(), i.Detail }));
                // Manual fix instructions appear only for unmet items that carry a command. Items
                // needing elevation get a "(needs sudo)" marker.
                foreach (var item in report.Unmet.Where(i => i.ManualCommand is not null))
                {
                    ctx.Out.WriteLine();
                    ctx.Out.WriteLine($"to fix '{item.Title}'{(item.NeedsElevation ? " (needs sudo)" : "")}:");
                    ctx.Out.WriteLine("  " + item.ManualCommand);
                }
            }
            // Same exit rule as the JSON branch, so scripts see the same result in either mode.
            return reachable && !report.IsBlocked ? 0 : 1;
        }));
        root.Subcommands.Add(doctor);
    }

    /// <summary>
    /// Order matters: a mock backend wins over every OS check. On Windows an External engine gets
    /// the external-engine checker and any other kind the Windows checker. macOS gets flags derived
    /// from the backend kind and the persisted choice. Linux gets its own checker, and any other OS
    /// gets no checks.
    /// </summary>
    private static IPrerequisiteChecker Checker(HeadlessBackend headless, UserSettings settings)
    {
        if (headless.IsMock) return new NullPrerequisiteChecker();
        if (OperatingSystem.IsWindows()) return headless.Kind != EngineKind.External
            ? new BoxCar.Engine.Windows.Prerequisites.WindowsPrerequisiteChecker(null, null)
            : new ExternalEnginePrerequisiteChecker(headless.Endpoint);
        if (OperatingSystem.IsMacOS()) return new BoxCar.Engine.Mac.Prerequisites.MacPrerequisiteChecker(
            bundledEngineActive: headless.Kind == EngineKind.Bundled,
            endpoint: headless.Endpoint,
            // An attached engine service is judged by its own
            // reachability, not by the bundled engine's files.
            serviceAttached: headless.Kind == EngineKind.Service,
            // Never check for (or offer to install) a tool the persisted
            // choice isn't using.
            bundledRequested: EngineSelection.Effective(settings) == "bundled");
        if (OperatingSystem.IsLinux()) return new LinuxPrerequisiteChecker(headless.Endpoint);
        return new NullPrerequisiteChecker();
    }

    /// <summary>
    /// Swallows every exception, not just a missing binary, and returns null.
    /// </summary>
    private static string? Try(Func<string?> f) { try { return f(); } catch { return null; } }
}
