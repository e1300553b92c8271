using System.CommandLine;
using BoxCar.Core;
using BoxCar.Core.Backends;

namespace BoxCar.Cli.Commands;

/// <summary>
/// <c>boxcar</c>: the root command takes its name from the executable. Nothing is written to
/// stdout before a command runs, because for <c>mcp serve</c> stdout is the JSON-RPC wire.
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var ctx = new CliContext(Console.Out, Console.Error, new SettingsStore(), HeadlessBackend.Create);
        return await RunAsync(ctx, args);
    }

    /// <summary>Builds every command over the context, parses and runs; help and parse errors go to the context's writers too.</summary>
    internal static async Task<int> RunAsync(CliContext ctx, string[] args)
    {
        RootCommand root = new("BoxCar from the command line: containers grouped by compose project, their logs, stats "
            + "and events, compose projects, the repositories behind them, and BoxCar's settings.");
        Option<bool> json = new("--json") { Description = "Print JSON instead of tables and text.", Recursive = true };
        root.Options.Add(json);
        ContainerCommands.AddTo(root, ctx);
        ProjectCommands.AddTo(root, ctx);
        RepoCommands.AddTo(root, ctx);
        ConfigCommands.AddTo(root, ctx);
        DoctorCommand.AddTo(root, ctx);
        GuiCommand.AddTo(root, ctx);
        WebCommands.AddTo(root, ctx);
        McpCommands.AddTo(root, ctx);

        var parsed = root.Parse(args);
        ctx.Json = parsed.GetValue(json);
        return await parsed.InvokeAsync(new InvocationConfiguration { Output = ctx.Out, Error = ctx.Err });
    }
}
