using BoxCar.Core.Operations;

namespace BoxCar.Cli.Commands;

/// <summary>Runs a command's work and turns a failure into one line on stderr and exit code 1.</summary>
internal static class CliApp
{
    /// <summary>For work that prints and has nothing to report: success is exit code 0.</summary>
    public static Task<int> Guard(CliContext ctx, Func<Task> work)
        => Guard(ctx, async () =>
        {
            await work();
            return 0;
        });

    /// <summary>For work that decides its own exit code, which is passed through.</summary>
    public static async Task<int> Guard(CliContext ctx, Func<Task<int>> work)
    {
        try
        {
            return await work();
        }
        catch (OperationCanceledException)
        {
            // Ctrl+C ends a follow (logs -f, events -f) or a server: nothing went wrong, so nothing
            // is printed, and the exit code is the shell's own for an interrupt.
            return 130;
        }
        catch (OperationException e)
        {
            // The code's own refusals (unknown container, bad setting) already read as sentences.
            ctx.Err.WriteLine(e.Message);
            return 1;
        }
        catch (Exception e)
        {
            // An engine or I/O failure ("Connection failed"), with the innermost cause when there is one.
            var cause = e.GetBaseException();
            ctx.Err.WriteLine(cause == e ? e.Message : $"{e.Message} ({cause.Message})");
            return 1;
        }
    }
}
