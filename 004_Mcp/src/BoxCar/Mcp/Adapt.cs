using System;
using System.Threading.Tasks;
using BoxCar.Core.Operations;
using ModelContextProtocol;

namespace BoxCar.Mcp;

// Shared between the read tools and StackTools: one translation, one place.
internal static class Adapt
{
    /// <summary>
    /// Only OperationException becomes an McpException carrying its message, so the agent sees the
    /// reason; any other exception passes through unchanged.
    /// </summary>
    public static async Task<T> Run<T>(Func<Task<T>> operation)
    {
        try
        {
            return await operation().ConfigureAwait(false);
        }
        catch (OperationException ex)
        {
            throw new McpException(ex.Message);
        }
    }
}
