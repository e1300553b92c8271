using System.Diagnostics;
using System.Text;

namespace BoxCar.Core.Prerequisites;

/// <summary>
/// How a helper command ended. Output holds stdout and stderr together. DidNotRun means the
/// command never ran to an answer: it could not start, timed out or was cancelled, or pkexec's
/// prompt was dismissed or unavailable (its exits 126 and 127).
/// </summary>
public sealed record CommandResult(int ExitCode, string Output, bool DidNotRun)
{
    public bool Success => !DidNotRun && ExitCode == 0;
}

/// <summary>Runs setup and engine helper commands with their output captured and a time limit.</summary>
public static class CommandRunner
{
    public static Task<CommandResult> RunAsync(
        string file,
        string arguments,
        TimeSpan? timeout = null,
        Encoding? stdoutEncoding = null,
        CancellationToken ct = default) =>
        RunAsync(new ProcessStartInfo(file, arguments), timeout, stdoutEncoding, ct);

    public static Task<CommandResult> RunAsync(
        string file,
        IEnumerable<string> args,
        TimeSpan? timeout = null,
        Encoding? stdoutEncoding = null,
        CancellationToken ct = default) =>
        RunAsync(new ProcessStartInfo(file, args), timeout, stdoutEncoding, ct);

    private static async Task<CommandResult> RunAsync(
        ProcessStartInfo psi, TimeSpan? timeout, Encoding? stdoutEncoding, CancellationToken ct)
    {
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = stdoutEncoding;
        using var process = new Process { StartInfo = psi };
        var output = new StringBuilder();
        void Append(string? line)
        {
            if (line is null) return;
            lock (output) output.AppendLine(line);
        }
        process.OutputDataReceived += (_, e) => Append(e.Data);
        process.ErrorDataReceived += (_, e) => Append(e.Data);
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            return new CommandResult(-1, ex.Message, DidNotRun: true);
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } t) limit.CancelAfter(t);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A command that outlives its limit is killed and reported as not having run to an answer.
            try { process.Kill(entireProcessTree: true); } catch { }
            lock (output) return new CommandResult(-1, output.ToString(), DidNotRun: true);
        }
        // The parameterless wait drains the redirected output still in flight.
        process.WaitForExit();
        var pkexecRefused = Path.GetFileName(psi.FileName) == "pkexec" && process.ExitCode is 126 or 127;
        lock (output) return new CommandResult(process.ExitCode, output.ToString(), pkexecRefused);
    }

    /// <summary>True when an executable of that name is in one of the PATH directories.</summary>
    public static bool IsOnPath(string name)
    {
        string[] names = OperatingSystem.IsWindows() && !Path.HasExtension(name) ? [name + ".exe", name] : [name];
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var candidate in names)
                if (File.Exists(Path.Combine(dir, candidate)))
                    return true;
        return false;
    }
}
