namespace BoxCar.Core;

/// <summary>One client's registration of the boxcar MCP server. How to register differs per app,
/// so this is a manual block to paste, not an automatic write.</summary>
public sealed record McpClientSnippet(string ClientName, string Hint, string Snippet);

/// <summary>
/// Where the MCP server lives and how to point a client at it. Pure, so the snippets are testable.
/// </summary>
public static class McpRegistration
{
    /// <summary>The server binary: first beside the app, where the installer puts
    /// <c>BoxCar.Mcp(.exe)</c>, then in the sibling project's build output when running from a dev
    /// build. Null when neither exists.</summary>
    public static string? FindServer()
    {
        // The installed location wins over any dev build output, so an installed copy is found
        // even when a build tree also exists.
        var here = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "BoxCar.Mcp.exe" : "BoxCar.Mcp");
        if (File.Exists(here))
        {
            return here;
        }

        // Dev fallback: when BoxCar runs from its own bin output, the sibling project's compiled
        // binary lives a fixed distance away. Debug is tried before Release.
        var exe = OperatingSystem.IsWindows() ? "BoxCar.Mcp.exe" : "BoxCar.Mcp";
        foreach (var config in new[] { "Debug", "Release" })
        {
            // Four levels up from the app's output folder reaches the folder holding both
            // projects; moving either project or changing the target framework breaks this path.
            var candidate = Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory, "..", "..", "..", "..",
                "004_Mcp", "bin", config, "net10.0", exe));
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Callers get null rather than an exception when no server binary exists.
        return null;
    }

    /// <summary>Registration snippets for the common MCP clients.</summary>
    public static IReadOnlyList<McpClientSnippet> BuildSnippets(string command, IReadOnlyList<string>? args = null)
    {
        args ??= Array.Empty<string>();
        // Each argument gets its own leading space, so no args gives an empty string and the
        // command line ends cleanly after the quoted command.
        var trailing = string.Concat(args.Select(a => " " + a));
        // The args key is left out entirely when there are no arguments, rather than written as an
        // empty array.
        var json = args.Count == 0 ? "" : ", \"args\": [" + string.Join(", ", args.Select(a => "\"" + Escape(a) + "\"")) + "]";

        // Claude Desktop, Cursor and Augment share one JSON shape; OpenCode wants the command and
        // arguments together in one array, so it is built separately.
        return
        [
            new("Claude Code", "run in a terminal",
                $"claude mcp add boxcar -- \"{command}\"{trailing}"),
            new("Claude Desktop", "add to claude_desktop_config.json → mcpServers",
                $"\"boxcar\": {{ \"command\": \"{Escape(command)}\"{json} }}"),
            new("Cursor", "add to ~/.cursor/mcp.json → mcpServers",
                $"\"boxcar\": {{ \"command\": \"{Escape(command)}\"{json} }}"),
            new("OpenCode", "add to opencode.json → mcp",
                "\"boxcar\": { \"type\": \"local\", \"command\": [" +
                string.Join(", ", new[] { command }.Concat(args).Select(a => "\"" + Escape(a) + "\"")) + "] }"),
            new("Augment", "add to ~/.augment/settings.json → mcpServers",
                $"\"boxcar\": {{ \"command\": \"{Escape(command)}\"{json} }}"),
        ];
    }

    /// <summary>
    /// Only backslashes are doubled, enough for Windows paths inside a JSON string; quotes in a
    /// path are left as they are.
    /// </summary>
    private static string Escape(string path) => path.Replace("\\", "\\\\");
}
