using System.Diagnostics;
using System.Text.Json;
using BoxCar.Cli.Commands;
using BoxCar.Core;
using BoxCar.Core.Backends;

namespace BoxCar.Tests;

/// <summary>`boxcar` through the root command Program builds, with its output captured.</summary>
public class CliTests
{
    private readonly string _settings = Path.Combine(Directory.CreateTempSubdirectory("cli").FullName, "settings.json");
    private readonly HeadlessBackend _mock = new(new MockDockerBackend(), null, IsMock: true, EngineKind.Mock);

    private async Task<(int Code, string Out, string Err)> Run(Func<HeadlessBackend> connect, params string[] args)
    {
        StringWriter output = new(), error = new();
        using var ctx = new CliContext(output, error, new SettingsStore(_settings), connect);
        var code = await Program.RunAsync(ctx, args);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>The docker CLI against the test engine, for setting up what the commands act on.</summary>
    private static string Docker(string? dir, params string[] args)
    {
        var start = new ProcessStartInfo("docker", args) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir ?? "" };
        start.Environment["DOCKER_HOST"] = EngineFactAttribute.Host;
        using var docker = Process.Start(start)!;
        var error = docker.StandardError.ReadToEndAsync();
        var output = docker.StandardOutput.ReadToEnd();
        docker.WaitForExit();
        Assert.True(docker.ExitCode == 0, error.Result);
        return output;
    }

    [Fact]
    public async Task Container_commands_read_and_act_on_the_mock_engine()
    {
        Assert.Contains("containers  5/6 running", (await Run(() => _mock, "status")).Out);
        Assert.Matches(@"shop\s+web\s+shop-web-1\s+a1b2c3d4e5f6", (await Run(() => _mock, "ps")).Out);
        Assert.Equal((0, "stopped a1b2c3d4e5f6\n", ""), await Run(() => _mock, "stop", "shop-web-1"));
        Assert.Equal(4, JsonDocument.Parse((await Run(() => _mock, "ps", "-r", "--json")).Out).RootElement.GetArrayLength());
        // JSON logs are one value per line, so a follow can be read line by line.
        var logs = (await Run(() => _mock, "logs", "redis-cache", "--json")).Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.All(logs, l => Assert.True(JsonDocument.Parse(l).RootElement.TryGetProperty("text", out _)));
        Assert.Equal("(mock) ran: echo hi\n", (await Run(() => _mock, "exec", "shop-db-1", "--", "echo", "hi")).Out);
        Assert.Contains("reachable   yes", (await Run(() => _mock, "doctor")).Out);
    }

    [Fact]
    public async Task An_unknown_container_fails_with_the_message_and_stops_the_batch_there()
    {
        Assert.Equal((1, "", "No container has the name or id 'nosuch'.\n"), await Run(() => _mock, "logs", "nosuch"));
        var batch = await Run(() => _mock, "stop", "shop-web-1", "nosuch", "shop-db-1");
        Assert.Equal((1, "stopped a1b2c3d4e5f6\n"), (batch.Code, batch.Out));
        Assert.Matches(@"shop-db-1\s+c3d4e5f6a7b8\s+\S+\s+Up", (await Run(() => _mock, "ps")).Out);
    }

    [Fact]
    public async Task An_unreachable_engine_exits_1_with_the_failure()
    {
        var gone = new Uri("unix:///nonexistent/boxcar-test.sock");
        HeadlessBackend Gone() => new(new DockerDotNetBackend(gone), new DockerEndpoint(gone, "gone"), IsMock: false);
        var ps = await Run(Gone, "ps");
        Assert.Equal((1, ""), (ps.Code, ps.Out));
        Assert.NotEmpty(ps.Err);
        Assert.Equal((1, $"engine      {gone} (gone)\nreachable   no\n", ""), await Run(Gone, "status"));
    }

    [Fact]
    public async Task Config_commands_change_settings_and_refuse_bad_keys_and_values_without_an_engine()
    {
        HeadlessBackend NoEngine() => throw new InvalidOperationException("config must not connect");
        Assert.Equal((0, "theme = dark\n", ""), await Run(NoEngine, "config", "set", "theme", "dark"));
        Assert.Equal((0, "dark\n", ""), await Run(NoEngine, "config", "get", "theme"));
        Assert.Equal("{\"theme\":\"dark\"}\n", (await Run(NoEngine, "config", "get", "theme", "--json")).Out);
        Assert.Equal("dark", new SettingsStore(_settings).Current.Theme);
        var key = await Run(NoEngine, "config", "set", "nosuch", "1");
        Assert.Equal(1, key.Code);
        Assert.StartsWith("Unknown setting 'nosuch'. Known keys: ", key.Err);
        Assert.Equal((1, "", "'maybe' is not a boolean (true/false).\n"), await Run(NoEngine, "config", "set", "mcp-verify-tools", "maybe"));
        Assert.Equal(AppPaths.SettingsFile + "\n", (await Run(NoEngine, "config", "path")).Out);
        // Without BOXCAR_AGENTS=1 the MCP commands refuse.
        Assert.Equal(1, (await Run(NoEngine, "mcp", "install")).Code);
    }

    [EngineFact]
    public async Task Container_commands_work_against_the_real_engine()
    {
        var name = "cli-" + Guid.NewGuid().ToString("N")[..8];
        var id = Docker(null, "run", "-d", "--name", name, "local/busybox:1", "/bin/sh", "-c", "trap 'exit 0' TERM; while true; do echo tick; echo oops >&2; sleep 1; done").Trim();
        try
        {
            Assert.Contains(name, (await Run(HeadlessBackend.Create, "ps")).Out);
            Assert.Equal((0, "hi\n", ""), await Run(HeadlessBackend.Create, "exec", name, "--", "/bin/echo", "hi"));
            Assert.Equal((0, "tick\n", "oops\n"), await Run(HeadlessBackend.Create, "logs", name, "-n", "2"));
            Assert.Contains("memory", (await Run(HeadlessBackend.Create, "stats", name, "-s", "1")).Out);
            Assert.Contains("reachable   yes", (await Run(HeadlessBackend.Create, "doctor")).Out);
            Assert.Equal((0, $"stopped {id[..12]}\n", ""), await Run(HeadlessBackend.Create, "stop", name));
            var ps = JsonDocument.Parse((await Run(HeadlessBackend.Create, "ps", "--json")).Out).RootElement.EnumerateArray();
            Assert.Equal("Exited", ps.Single(c => c.GetProperty("name").GetString() == name).GetProperty("state").GetString());
            Assert.Matches($@"container\s+start\s+{name}", (await Run(HeadlessBackend.Create, "events", "--since", "60", "-c", name)).Out);
        }
        finally { Docker(null, "rm", "-f", name); }
    }

    [EngineFact]
    public async Task Project_and_repo_commands_drive_a_compose_project_from_its_repo()
    {
        var project = "clip" + Guid.NewGuid().ToString("N")[..8];
        var repo = TestEnvironment.NewGitRepo(("compose.yaml", "services:\n  web:\n    image: local/busybox:1\n    command: [\"/bin/sleep\", \"100000\"]\n    stop_signal: SIGKILL\n"));
        Docker(repo, "compose", "-p", project, "up", "--no-start");
        try
        {
            Assert.Equal(0, (await Run(HeadlessBackend.Create, "project", "up", project)).Code);
            Assert.Matches($@"{project}\s+1/1\s+web\s+{repo}", (await Run(HeadlessBackend.Create, "project", "ls")).Out);
            Assert.Contains("Running", (await Run(HeadlessBackend.Create, "repo", "containers", repo)).Out);
            Assert.Equal(0, (await Run(HeadlessBackend.Create, "project", "down", project)).Code);
            Assert.DoesNotContain(project, (await Run(HeadlessBackend.Create, "ps")).Out);
        }
        finally { Docker(repo, "compose", "-p", project, "down"); }
    }
}
