using System.Threading;
using System.Threading.Tasks;
using BoxCar.Core;
using BoxCar.Core.Backends;
using BoxCar.Core.Git;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace BoxCar.Mcp;

public static class McpServerHost
{
    public const string DisabledMessage = "BoxCar's MCP server is turned off in this version. Set BOXCAR_AGENTS=1 to enable it for development.";

    public static async Task<int> RunAsync(string[] args, CancellationToken ct = default)
    {
        // When the feature flag is off, the process exits with code 1 before any host or transport
        // is built.
        if (!FeatureFlags.Agents)
        {
            // Stdout stays free for the JSON-RPC stream, so the notice goes to
            // stderr, which is what an MCP client relays in its own logs.
            System.Console.Error.WriteLine(DisabledMessage);
            // A nonzero exit code lets the MCP client see that the server did not start.
            return 1;
        }

        var builder = Host.CreateApplicationBuilder(args);

        // stdout is the MCP wire. Anything a library logs to stdout corrupts
        // the JSON-RPC stream, so route all logging to stderr up front.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);

        // The backend is created lazily on first resolve, not at startup, and one instance is
        // shared by all tools.
        builder.Services.AddSingleton<IDockerBackend>(_ => HeadlessBackend.Create().Backend);
        builder.Services.AddSingleton(new SettingsStore(null));
        builder.Services.AddSingleton(new GitRepoService());

        // Tools are discovered from every McpServerToolType class in this assembly, so a new tool
        // class is picked up with no registration here.
        builder.Services
            .AddMcpServer()
            .WithStdioServerTransport()
            .WithToolsFromAssembly(typeof(McpServerHost).Assembly);

        var host = builder.Build();
        await host.RunAsync(ct).ConfigureAwait(false);
        // The process returns 0 only after the host stops normally.
        return 0;
    }
}
