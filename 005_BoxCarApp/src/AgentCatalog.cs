using System.IO;
using System.Threading.Tasks;

namespace BoxCar.App;

/// <summary>An AI agent CLI BoxCar can open in a terminal tab. The ComboBox shows its ToString.</summary>
public sealed record AgentDefinition(string Id, string DisplayName, string Command)
{
    public override string ToString() => DisplayName;
}

/// <summary>The agent CLIs BoxCar knows, and whether each is installed.</summary>
public static class AgentCatalog
{
    public static IReadOnlyList<AgentDefinition> All { get; } =
    [
        new("claude", "Claude Code", "claude"),
        new("codex", "Codex", "codex"),
    ];

    /// <summary>The agent with this id; an unknown or empty id falls back to the first.</summary>
    public static AgentDefinition Resolve(string? id) =>
        All.FirstOrDefault(a => a.Id == id) ?? All[0];

    /// <summary>Scans PATH for the agent's executable, without spawning a shell.</summary>
    public static Task<bool> IsAvailableAsync(AgentDefinition agent) => Task.Run(() =>
    {
        var names = OperatingSystem.IsWindows()
            ? new[] { agent.Command + ".exe", agent.Command + ".cmd" }
            : new[] { agent.Command };
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        return path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => names.Any(n => File.Exists(Path.Combine(dir, n))));
    });
}
