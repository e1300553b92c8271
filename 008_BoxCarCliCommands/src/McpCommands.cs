/*
 * Adds an `mcp` command with two subcommands: `serve` hands stdio to the MCP server host, and
 * `install` prints registration snippets for MCP clients. The parent is hidden from help when
 * agents are disabled. Because hiding does not stop a typed command from running, each subcommand
 * checks `ctx.AgentsEnabled` again when it runs and exits 1 with a message when it is off.
 * `install` points every snippet at this process's own executable path with the arguments `mcp
 * serve`.
 */
using System.CommandLine;
using BoxCar.Core;
using BoxCar.Mcp;

namespace BoxCar.Cli.Commands;

/// <summary>
/// <c>boxcar mcp …</c> — the MCP server for AI agents. <c>serve</c> runs the
/// same server as the <c>BoxCar.Mcp</c> executable (it is the entry point an
/// MCP client spawns); <c>install</c> prints each client's registration so
/// the path stays valid wherever BoxCar lives.
/// </summary>
internal static class McpCommands
{
    public static void AddTo(RootCommand root, CliContext ctx)
    {
        var mcp = new Command("mcp", "The BoxCar MCP server for AI agents (Claude Code, Claude Desktop, Cursor, …).");
        // Hidden unless agents are enabled (BOXCAR_AGENTS=1).
        mcp.Hidden = !ctx.AgentsEnabled;
        mcp.Subcommands.Add(Serve(ctx));
        mcp.Subcommands.Add(Install(ctx));
        root.Subcommands.Add(mcp);
    }

    private static Command Serve(CliContext ctx)
    {
        var serve = new Command("serve", "Run the MCP server over stdio. This is what an MCP client launches; it is the same server as the BoxCar.Mcp binary.");
        // The flag is read when the action runs, not when the command is built; a disabled run
        // exits 1 without starting the server.
        serve.SetAction((_, ct) => ctx.AgentsEnabled
            ? McpServerHost.RunAsync(Array.Empty<string>(), ct)
            : DisabledAsync(ctx));
        return serve;
    }

    private static Task<int> DisabledAsync(CliContext ctx)
    {
        ctx.Err.WriteLine("BoxCar's MCP server is turned off in this version. Set BOXCAR_AGENTS=1 to enable it for development.");
        return Task.FromResult(1);
    }

    private static Command Install(CliContext ctx)
    {
        var install = new Command("install", "Print the registration for each MCP client, pointing at `boxcar mcp serve`.");
        var client = new Option<string?>("--client") { Description = "Only this client (claude-code, claude-desktop, cursor, opencode, augment)." };
        install.Options.Add(client);
        install.SetAction(r =>
        {
            if (!ctx.AgentsEnabled) { ctx.Err.WriteLine("BoxCar's MCP server is turned off in this version. Set BOXCAR_AGENTS=1 to enable it for development."); return 1; }
            // `Environment.ProcessPath` can be null, in which case the snippets fall back to a
            // bare `boxcar` that must be found on PATH.
            var exe = Environment.ProcessPath ?? "boxcar";
            var snippets = McpRegistration.BuildSnippets(exe, new[] { "mcp", "serve" });

            var only = r.GetValue(client);
            if (only is not null)
                snippets = snippets.Where(s => Slug(s.ClientName) == Slug(only)).ToArray();
            // An empty list after filtering means no client matched the requested name; this is
            // reported with exit code 1.
            if (snippets.Count == 0)
            {
                ctx.Err.WriteLine($"Unknown client '{r.GetValue(client)}'. Known: claude-code, claude-desktop, cursor, opencode, augment.");
                return 1;
            }

            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, snippets.Select(s => new { client = Slug(s.ClientName), s.Hint, s.Snippet }));
                return 0;
            }

            foreach (var s in snippets)
            {
                ctx.Out.WriteLine(s.ClientName + " — " + s.Hint);
                // Continuation lines of multi-line snippets get the same two-space indent as the
                // first line.
                ctx.Out.WriteLine("  " + s.Snippet.Replace("\n", "\n  "));
                ctx.Out.WriteLine();
            }
            // This footer appears only in text output; the JSON output lists just the snippets.
            ctx.Out.WriteLine("Stack control (exec, compose up/restart/rebuild/down) stays off for agents until:");
            ctx.Out.WriteLine("  boxcar config set mcp-verify-tools true");
            return 0;
        });
        return install;
    }

    /// <summary>
    /// Lowercases the name and turns spaces into hyphens, e.g. "Foo Bar" becomes "foo-bar".
    /// </summary>
    private static string Slug(string name) => name.ToLowerInvariant().Replace(' ', '-');
}
