/*
 * Starts the built BoxCar.Mcp server as a child process and exchanges one JSON-RPC message per
 * line with it over stdin and stdout. The nested Client owns that process and configures it only
 * through environment variables. A client is then either awaited to exit, when agents are off, or
 * initialized once and sent calls. All clients in a test share one data dir, so settings written
 * there reach a server that is already running.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using BoxCar.Core;

namespace BoxCar.Tests;

/// <summary>The built BoxCar.Mcp server, driven over its stdio the way an MCP client drives it.</summary>
public class McpTests
{
    /// <summary>
    /// Handed to every server as BOXCAR_DATA_DIR; the compose test writes settings.json here for
    /// the running server to read.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("mcp").FullName;

    private sealed class Client : IDisposable
    {
        private readonly Process _server;
        private int _id;

        public Client(string dataDir, bool agents = true, bool mock = false)
        {
            var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "BoxCar.Mcp.dll")])
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.Environment["BOXCAR_DATA_DIR"] = dataDir;
            start.Environment["BOXCAR_AGENTS"] = agents ? "1" : "0";
            start.Environment["BOXCAR_MOCK"] = mock ? "1" : "0";
            _server = Process.Start(start)!;
        }

        /// <summary>
        /// For a server started with agents off: waits up to 30 seconds for it to exit, then
        /// returns its exit code and stderr, such as "1 BoxCar's MCP server is turned off...". Use
        /// it instead of InitializeAsync, because that method switches stderr to event reads, which
        /// cannot be mixed with ReadToEndAsync.
        /// </summary>
        public async Task<string> DisabledAsync()
        {
            await _server.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            return $"{_server.ExitCode} {await _server.StandardError.ReadToEndAsync()}";
        }

        /// <summary>
        /// Call this once before any other call: it sends the initialize request and awaits its
        /// reply, then sends the initialized notification, which has no id and so gets no reply.
        /// </summary>
        public async Task<JsonNode> InitializeAsync()
        {
            _server.ErrorDataReceived += (_, _) => { }; // its logs go to stderr; keep the pipe drained
            _server.BeginErrorReadLine();
            var reply = await CallAsync("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "tests", version = "1" } });
            await _server.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
            return reply;
        }

        public async Task<JsonNode> CallAsync(string method, object parameters)
        {
            // Ids start at 1 and grow by one per call, so each reply can be matched to its
            // request.
            var id = ++_id;
            await _server.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }));
            await _server.StandardInput.FlushAsync();
            // Replies with another id are skipped, and so are messages with no id at all. Each
            // read may wait up to 120 seconds, and a null line means stdout has closed. The method
            // returns the result member, or the whole reply when there is none, as with a JSON-RPC
            // error.
            while (await _server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(120)) is { } line)
                if (JsonNode.Parse(line) is { } reply && reply["id"]?.GetValue<int>() == id) return reply["result"] ?? reply;
            throw new EndOfStreamException("the server closed stdout");
        }

        /// <summary>A tool's text reply, with a "refused: " prefix when the tool reported an error.</summary>
        public async Task<string> ToolAsync(string name, object arguments)
        {
            var result = await CallAsync("tools/call", new { name, arguments });
            // Only the first content item's text is kept. A tool-level error is marked with the
            // prefix; it is not a JSON-RPC error.
            return (result["isError"]?.GetValue<bool>() == true ? "refused: " : "") + result["content"]![0]!["text"]!.GetValue<string>();
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
        }
    }

    /// <summary>
    /// Runs the docker CLI in dir against the test engine's host and fails the test on any nonzero
    /// exit code.
    /// </summary>
    private static void Docker(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("docker", args) { WorkingDirectory = dir };
        start.Environment["DOCKER_HOST"] = EngineFactAttribute.Host;
        using var docker = Process.Start(start)!;
        docker.WaitForExit();
        Assert.Equal(0, docker.ExitCode);
    }

    [Fact]
    public async Task Serves_21_tools_over_stdio_and_answers_calls_only_when_agents_are_on()
    {
        using (var off = new Client(_data, agents: false, mock: true))
            Assert.StartsWith("1 BoxCar's MCP server is turned off", await off.DisabledAsync());

        using var mcp = new Client(_data, mock: true);
        Assert.Equal("BoxCar.Mcp", (await mcp.InitializeAsync())["serverInfo"]!["name"]!.GetValue<string>());
        // The count is pinned, so adding or removing a tool means updating this number.
        Assert.Equal(21, (await mcp.CallAsync("tools/list", new { }))["tools"]!.AsArray().Count);
        Assert.Contains("\"name\": \"shop-web-1\"", await mcp.ToolAsync("list_containers", new { }));
        Assert.Equal("stopped a1b2c3d4e5f6a7b8", await mcp.ToolAsync("stop_container", new { container = "shop-web-1" }));
        Assert.Equal("refused: An error occurred invoking 'container_logs': No container has the name or id 'nosuch'.",
            await mcp.ToolAsync("container_logs", new { container = "nosuch" }));
    }

    [EngineFact]
    public async Task Compose_up_is_refused_until_verify_tools_is_set_then_brings_the_project_up()
    {
        // A random eight-character suffix keeps the project name unique to each run.
        var project = "mcpp" + Guid.NewGuid().ToString("N")[..8];
        var repo = TestEnvironment.NewGitRepo(("compose.yaml", "services:\n  web:\n    image: local/busybox:1\n    command: [\"/bin/sleep\", \"100000\"]\n    stop_signal: SIGKILL\n"));
        // Creates the project's containers without starting them, so that compose_up has something
        // to bring up.
        Docker(repo, "compose", "-p", project, "up", "--no-start");
        try
        {
            using var mcp = new Client(_data);
            await mcp.InitializeAsync();
            Assert.StartsWith("refused: An error occurred invoking 'compose_up': Stack control is turned off.",
                await mcp.ToolAsync("compose_up", new { project }));

            // The server reads the setting on every call, so no restart is needed.
            Assert.True(new SettingsStore(Path.Combine(_data, "settings.json")).Update(s => s.McpVerifyTools = true));
            Assert.Equal(0, JsonNode.Parse(await mcp.ToolAsync("compose_up", new { project }))!["exitCode"]!.GetValue<int>());
            // Single fails the test unless exactly one listed container belongs to this project.
            var web = JsonNode.Parse(await mcp.ToolAsync("list_containers", new { }))!.AsArray().Single(c => c!["composeProject"]?.GetValue<string>() == project)!;
            Assert.Equal("Running", web["state"]!.GetValue<string>());
            var exec = JsonNode.Parse(await mcp.ToolAsync("exec_in_container", new { container = web["name"]!.GetValue<string>(), command = new[] { "/bin/echo", "hi" } }))!;
            Assert.Equal((0, "hi\n"), (exec["exitCode"]!.GetValue<int>(), exec["output"]!.GetValue<string>()));
        }
        finally { Docker(repo, "compose", "-p", project, "down"); }
    }
}
