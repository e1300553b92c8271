/*
 * Process entry: runs the MCP stdio server and returns its exit code.
 */
using BoxCar.Mcp;

return await McpServerHost.RunAsync(args);
