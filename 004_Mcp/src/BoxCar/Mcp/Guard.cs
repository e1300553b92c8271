using BoxCar.Core;
using ModelContextProtocol;

namespace BoxCar.Mcp;

// Mutating stack control stays opt-in because exec and rebuild let an agent
// change a container's behaviour, not merely observe it.
internal static class Guard
{
    /// <summary>
    /// Reload is called on every check, so turning the setting on takes effect for the next call
    /// without restarting the server.
    /// </summary>
    internal static void RequireVerifyTools(SettingsStore settings)
    {
        if (settings.Reload().McpVerifyTools)
        {
            return;
        }

        // The message names the exact setting so the agent can tell the user how to enable it.
        throw new McpException(
            "Stack control is turned off. In BoxCar: Settings → MCP Server → " +
            "\"Let AI agents rebuild and restart your stacks\", then retry — no restart needed.");
    }
}
