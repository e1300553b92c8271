using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BoxCar.Core;

namespace BoxCar.Engine.Mac.Vm;

/// <summary>
/// The docker CLI context "boxcar" for the per-user engine's socket, written in the CLI's own
/// files, so a plain <c>docker</c> in any terminal can reach the engine. Neither method throws:
/// both run as the engine comes up.
/// </summary>
public static class DockerCliContext
{
    private static string ConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker");

    private static string ConfigFile => Path.Combine(ConfigDir, "config.json");

    /// <summary>Creates or updates the context's meta.json, kept under the SHA-256 of its name.</summary>
    public static void Ensure(string socketPath)
    {
        try
        {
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
                    ["docker"] = new JsonObject { ["Host"] = "unix://" + socketPath, ["SkipTLSVerify"] = false },
                },
            };
            File.WriteAllText(Path.Combine(dir, "meta.json"), meta.ToJsonString());
        }
        catch
        {
            // Without the context only terminals lose the engine; BoxCar itself uses the socket.
        }
    }

    /// <summary>
    /// Makes "boxcar" the current context when the user has chosen none; a context the user
    /// picked (Docker Desktop's, say) stays. Every other setting in config.json is kept.
    /// </summary>
    public static void AdoptIfUnset()
    {
        try
        {
            var config = File.Exists(ConfigFile) ? JsonNode.Parse(File.ReadAllText(ConfigFile)) as JsonObject : null;
            config ??= [];
            if (config["currentContext"]?.GetValue<string>() is { Length: > 0 } and not "default") return;
            config["currentContext"] = DockerEndpointLocator.BoxCarContextName;
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(ConfigFile, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // An unreadable config.json is the user's; it is not overwritten.
        }
    }
}
