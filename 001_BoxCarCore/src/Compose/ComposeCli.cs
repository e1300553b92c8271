/*
 * Runs docker, or a `docker-compose` binary found beside it, as a child process and gathers stdout
 * and stderr into one size-capped string. `RunAsync` picks the executable through `Resolve` and
 * builds the child environment. It then waits under a token that fires on either the timeout or
 * the caller's cancellation. Every outcome comes back as a `ComposeResult` rather than an
 * exception, and `KillQuietly` ends the process tree whenever the wait is abandoned.
 */
using System.Diagnostics;
using System.Text;

namespace BoxCar.Core.Compose;

/// <summary>
/// `ExitCode` is null whenever the process did not reach a normal exit. `Argv` holds the arguments
/// as passed in, before any rewrite by `Resolve`.
/// </summary>
public sealed record ComposeResult(int? ExitCode, string Output, bool TimedOut, bool Truncated, IReadOnlyList<string> Argv);

public sealed class ComposeCli
{
    private readonly string _dockerBinary;
    private readonly Uri? _endpoint;

    public ComposeCli(string dockerBinary, Uri? endpoint)
    {
        _dockerBinary = dockerBinary;
        _endpoint = endpoint;
    }

    public async Task<ComposeResult> RunAsync(
        string workingDir,
        IReadOnlyList<string> args,
        TimeSpan timeout,
        int maxOutputChars,
        CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var (fileName, argv) = Resolve(_dockerBinary, args);
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            WorkingDirectory = workingDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in argv) psi.ArgumentList.Add(a);
        if (_endpoint != null) psi.Environment["DOCKER_HOST"] = DockerCliLocator.HostValue(_endpoint);
        // Caller entries are applied after `DOCKER_HOST`, so they can replace it. The hints
        // setting below is applied later still and always wins.
        if (environment != null)
        {
            foreach (var (key, value) in environment)
                psi.Environment[key] = value;
        }
        // Machine-readable output must not carry next-step advice.
        psi.Environment["DOCKER_CLI_HINTS"] = "false";

        // Put the docker binary's own directory first on PATH so tools beside it are found.
        var dockerDir = Path.GetDirectoryName(_dockerBinary);
        if (Path.IsPathRooted(_dockerBinary) && !string.IsNullOrEmpty(dockerDir))
        {
            psi.Environment.TryGetValue("PATH", out var existing);
            psi.Environment["PATH"] = string.IsNullOrEmpty(existing)
                ? dockerDir
                : $"{dockerDir}{Path.PathSeparator}{existing}";
        }

        var output = new StringBuilder();
        var truncated = false;
        // Both output events call this, possibly on different threads, so the lock serialises
        // appends. Once the cap trips, every later line is dropped. For example, with a cap of
        // 100, 95 characters held and a 10-character line: 95+10+1 = 106 > 100, so only the marker
        // is added.
        void Accept(string? line)
        {
            if (line == null) return;
            lock (output)
            {
                if (truncated) return;
                // Cap before appending so a runaway build log stays bounded.
                if (output.Length + line.Length + 1 > maxOutputChars)
                {
                    output.AppendLine("… output truncated");
                    truncated = true;
                    return;
                }
                output.AppendLine(line);
            }
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        Process? process = null;
        try
        {
            process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) => Accept(e.Data);
            process.ErrorDataReceived += (_, e) => Accept(e.Data);
            // A start that reports false returns a fixed message, with no output read.
            if (!process.Start()) return new ComposeResult(null, "failed to start docker", false, false, args);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The linked token fires on the timeout or on the caller's cancellation, and both
            // cases reach the handler below that reports `TimedOut`.
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            return new ComposeResult(process.ExitCode, output.ToString(), false, truncated, args);
        }
        catch (OperationCanceledException)
        {
            KillQuietly(process);
            return new ComposeResult(null, output.ToString(), true, truncated, args);
        }
        catch (Exception ex)
        {
            KillQuietly(process);
            // The exception message is appended directly after whatever output was captured.
            return new ComposeResult(null, $"{output}{ex.Message}", false, truncated, args);
        }
        finally
        {
            process?.Dispose();
        }
    }

    // Compose V1 is the bare CLI: dispatch it straight rather than through the docker wrapper.
    internal static (string FileName, IReadOnlyList<string> Argv) Resolve(
        string dockerBinary, IReadOnlyList<string> args)
    {
        var dockerDir = Path.GetDirectoryName(dockerBinary);
        // Applies only to `compose` commands with a rooted docker path. The sibling binary keeps
        // docker's extension (`C:\tools\docker.exe` becomes `C:\tools\docker-compose.exe`), and
        // the leading `compose` argument is dropped.
        if (args is ["compose", ..] && Path.IsPathRooted(dockerBinary) && !string.IsNullOrEmpty(dockerDir))
        {
            var v1 = Path.Combine(dockerDir, "docker-compose" + Path.GetExtension(dockerBinary));
            if (File.Exists(v1)) return (v1, args.Skip(1).ToList());
        }
        return (dockerBinary, args);
    }

    private static void KillQuietly(Process? process)
    {
        // Any exception from the kill is swallowed, so cleanup never replaces the result being
        // returned.
        try { if (process is { HasExited: false }) process.Kill(entireProcessTree: true); }
        catch { }
    }
}
