using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BoxCar.Core;

namespace BoxCar.Engine.Windows;

/// <summary>
/// Keeps the docker CLI context "boxcar" pointing at BoxCar's engine pipe, so a plain
/// <c>docker</c> in any terminal reaches it, and makes it the current context when the user
/// has none chosen. Writes the CLI's own files; the CLI need not be installed.
/// </summary>
public static class ContextRegistrar
{
    private static string ConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker");

    private static string ConfigFile => Path.Combine(ConfigDir, "config.json");

    /// <summary>The engine service's pipe when it is installed, else this account's own engine's.</summary>
    public static async Task EnsureRegisteredAsync()
    {
        var host = (EngineLayout.IsSystemServiceInstalled() ? EngineLayout.Machine : EngineLayout.User).DockerHost;
        // The CLI keeps each context under the SHA-256 of its name.
        var name = DockerEndpointLocator.BoxCarContextName;
        var dir = Path.Combine(ConfigDir, "contexts", "meta",
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name))));
        Directory.CreateDirectory(dir);
        var meta = new JsonObject
        {
            ["Name"] = name,
            ["Metadata"] = new JsonObject { ["Description"] = "BoxCar engine" },
            ["Endpoints"] = new JsonObject
            {
                ["docker"] = new JsonObject { ["Host"] = DockerCliLocator.HostValue(host), ["SkipTLSVerify"] = false },
            },
        };
        await File.WriteAllTextAsync(Path.Combine(dir, "meta.json"), meta.ToJsonString()).ConfigureAwait(false);

        // Another engine the user picked (Docker Desktop's, say) stays the current one.
        var config = ReadConfig() ?? [];
        if (config["currentContext"]?.GetValue<string>() is { Length: > 0 } and not "default") return;
        config["currentContext"] = name;
        await File.WriteAllTextAsync(ConfigFile, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }))
            .ConfigureAwait(false);
    }

    public static bool IsCurrentContext() =>
        ReadConfig()?["currentContext"]?.GetValue<string>() == DockerEndpointLocator.BoxCarContextName;

    /// <summary>Null when config.json is missing or unreadable.</summary>
    private static JsonObject? ReadConfig()
    {
        try
        {
            return File.Exists(ConfigFile) ? JsonNode.Parse(File.ReadAllText(ConfigFile)) as JsonObject : null;
        }
        catch
        {
            return null;
        }
    }
}
