using System.Diagnostics;
using System.Linq;
using System.Text;

namespace BoxCar.Core.Git;

/// <summary>
/// Runs <c>git clone</c> into a directory chosen by the user.
///
/// Output streams through <see cref="IProgress{T}"/>. Git writes its progress bars
/// with carriage returns, so reads are split on both line terminators rather than
/// waiting for a line to complete — otherwise the final status block appears all at
/// once instead of tickling along.
/// </summary>
public static class GitClone
{
    /// <summary>Whether the pasted input is a URL Git can take, rather than a local path.</summary>
    public static bool LooksLikeUrl(string raw)
    {
        // A null or blank input is never a URL, so it falls through to false here.
        var value = raw?.Trim() ?? "";
        if (value.Length == 0)
        {
            return false;
        }

        foreach (var scheme in new[] { "https://", "http://", "ssh://", "git://", "file://" })
        {
            if (value.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                return value.Length > scheme.Length;
            }
        }

        // scp-style: git@github.com:owner/repo.git, where "git@" may be left out
        var at = value.IndexOf('@');
        var colon = value.IndexOf(':');
        if (at != 0 && colon > at + 1 && colon < value.Length - 1)
        {
            return true;
        }

        // Git also clones from a local repository, so an absolute path that exists on disk counts
        // as acceptable input.
        return Path.IsPathRooted(value) && Directory.Exists(value);
    }

    /// <summary>
    /// The folder a URL would clone into by default — the last path segment with a
    /// trailing <c>.git</c> dropped, the way <c>git clone</c> names things.
    /// </summary>
    public static string? DeriveFolderName(string url)
    {
        // Trailing separators are removed first so that "…/repo.git/" still yields "repo".
        var trimmed = (url ?? "").Trim().TrimEnd('/', '\\');
        if (trimmed.Length == 0)
        {
            return null;
        }

        // Drop any query string or fragment — some forges append one to the clone URL.
        var cut = trimmed.IndexOfAny(['?', '#']);
        if (cut >= 0)
        {
            trimmed = trimmed[..cut];
        }

        // Trimmed again because a query can follow a slash, as in "…/repo/?x", and leave a new
        // trailing one.
        trimmed = trimmed.TrimEnd('/', '\\');

        // The colon counts as a separator so that scp form "git@host:repo.git" gives "repo" and
        // not "git@host:repo".
        var slash = trimmed.LastIndexOfAny(['/', '\\', ':']);
        var name = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }

        // Returns null for a name that is empty after trimming, or is "." or "..", because none of
        // these can be used as a clone folder.
        return name.Trim() is { Length: > 0 } final && final is not "." and not ".." ? final : null;
    }

    /// <summary>Null when the request can proceed, otherwise why it can't.</summary>
    public static string? Validate(CloneRequest request)
    {
        if (!LooksLikeUrl(request.Url))
        {
            return "Enter a repository URL (https://…, ssh://…, or git@host:owner/repo.git).";
        }

        var parent = request.ParentDirectory.Trim();
        if (parent.Length == 0)
        {
            return "Choose a folder to clone into.";
        }

        if (!Path.IsPathRooted(parent))
        {
            return "The destination folder must be an absolute path.";
        }

        var folder = request.FolderName.Trim();
        if (folder.Length == 0)
        {
            return "Enter a folder name for the clone.";
        }

        // "." and ".." contain no separator but would still place the clone outside a folder of
        // its own, so they are rejected here too.
        if (folder is "." or ".." || folder.IndexOfAny(['/', '\\']) >= 0)
        {
            return "The folder name can't contain a path separator.";
        }

        if (folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return "The folder name contains characters this system doesn't allow.";
        }

        var target = request.TargetPath;
        if (File.Exists(target))
        {
            return $"A file already exists at {target}.";
        }

        // Git itself refuses a non-empty destination, so this check reports the problem before a
        // process is started.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            return $"{target} already exists and isn't empty.";
        }

        return null;
    }

    /// <summary>
    /// Run the clone, reporting each line Git writes. Git's progress ends every update
    /// with a carriage return, so the stream is cut on both terminators rather than
    /// buffering until a line is complete.
    /// </summary>
    public static async Task<CloneResult> RunAsync(
        CloneRequest request,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Validation runs again here because the folder can change between the caller's check and
        // the run.
        if (Validate(request) is { } invalid)
        {
            return new CloneResult(false, request.TargetPath, invalid);
        }

        var target = request.TargetPath;
        // Recorded before git runs. Cleanup may only delete a folder that this call brought into
        // existence.
        var createdTarget = !Directory.Exists(target);

        // Argument array, never string concatenation: the folder name and URL are user
        // input and must not reach a shell. The "--" keeps a URL from being read as an option.
        var startInfo = new ProcessStartInfo
        {
            FileName = "git",
            ArgumentList = { "clone", "--progress", "--", request.Url.Trim(), target },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Never let git stop to ask a question nobody is reading. With no terminal and
        // no askpass helper it can't prompt, but the ssh client still might.
        startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
        startInfo.Environment["GIT_ASKPASS"] = "";
        startInfo.Environment["SSH_ASKPASS"] = "";
        // Appending keeps any ssh command the user already configured (the environment variable,
        // else git's core.sshCommand) and adds BatchMode to it, so ssh fails instead of asking for
        // a passphrase or host confirmation. An older GIT_SSH program is left to git as it is.
        if (Environment.GetEnvironmentVariable("GIT_SSH") is not { Length: > 0 })
        {
            var ssh = Environment.GetEnvironmentVariable("GIT_SSH_COMMAND") is { Length: > 0 } fromEnv ? fromEnv
                : (await GitCli.RunAsync(Path.GetTempPath(), "config --get core.sshCommand", ct).ConfigureAwait(false)).StdOut.Trim();
            startInfo.Environment["GIT_SSH_COMMAND"] = (ssh.Length > 0 ? ssh : "ssh") + " -o BatchMode=yes";
        }

        // An explicitly supplied Authorization header rides along as a one-shot
        // config value — never embedded in the URL, never written to disk.
        var header = request.AuthorizationHeader;
        // The header is only attached for http(s) URLs that parse. An ssh or scp remote never
        // receives it.
        if (header is { Length: > 0 }
            && Uri.TryCreate(request.Url.Trim(), UriKind.Absolute, out var remote)
            && remote.Scheme is "https" or "http")
        {
            startInfo.Environment["GIT_CONFIG_COUNT"] = "1";
            // Scoped to scheme, host and port, so the header is sent only to that remote and not to
            // any other host contacted during the clone.
            startInfo.Environment["GIT_CONFIG_KEY_0"] = $"http.{remote.Scheme}://{remote.Authority}/.extraheader";
            startInfo.Environment["GIT_CONFIG_VALUE_0"] = "Authorization: " + header;
        }

        Process? process = null;
        var lines = new List<string>();
        try
        {
            process = Process.Start(startInfo);
            if (process is null)
            {
                return new CloneResult(false, target, "failed to start git");
            }

            // A non-null local copy is captured for the cancellation callback.
            var started = process;
            using (var registration = ct.Register(() => KillQuietly(started)))
            {
                void Emit(string line)
                {
                    if (line.Length == 0)
                    {
                        return;
                    }

                    // stderr and stdout are pumped at the same time and both call Emit, so the
                    // shared list needs the lock.
                    lock (lines)
                    {
                        lines.Add(line);
                        // Only the last 200 lines are kept. That is enough to find the final error
                        // without letting progress output grow without limit.
                        if (lines.Count > 200)
                        {
                            lines.RemoveAt(0);
                        }
                    }
                    progress?.Report(line);
                }

                // The pumps and the exit wait ignore the token. Cancellation kills the process
                // instead, which ends both streams, and the throw below then reports it.
                var stderrTask = PumpAsync(process.StandardError, Emit, CancellationToken.None);
                var stdoutTask = PumpAsync(process.StandardOutput, Emit, CancellationToken.None);
                // Both streams are drained before waiting for exit, so git cannot block on a full
                // pipe buffer.
                await Task.WhenAll(stderrTask, stdoutTask).ConfigureAwait(false);
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }

            // A process killed by cancellation can still exit normally. Checking the token here
            // makes the result report cancellation instead of a misleading git error.
            ct.ThrowIfCancellationRequested();

            if (process.ExitCode == 0)
            {
                return new CloneResult(true, target, null);
            }

            return new CloneResult(false, target, LastMeaningfulLine(lines) ?? $"git clone failed (exit {process.ExitCode}).");
        }
        catch (OperationCanceledException)
        {
            // The process may still be running if the exception came from the pumps, so it is
            // killed before its folder is deleted.
            KillQuietly(process);
            CleanUp(target, createdTarget);
            return new CloneResult(false, target, "Clone cancelled.");
        }
        catch (Exception error)
        {
            KillQuietly(process);
            CleanUp(target, createdTarget);
            return new CloneResult(false, target, error.Message);
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>
    /// Whether a clone failure reads like "private repository / wrong credentials" —
    /// the cases where supplying credentials will actually help. A DNS failure or
    /// an unreadable local path would not be fixed by them, so it gets the plain error.
    /// </summary>
    public static bool LooksLikeAccessProblem(string? error) =>
        !string.IsNullOrWhiteSpace(error)
        && new[]
        {
            "authentication failed",
            "could not read username",
            "could not read password",
            "repository not found",
            "not found",
            "403",
            "404",
            "permission denied",
            "terminal prompts disabled",
            "invalid username or password",
            "access denied",
            "publickey",
            "authorization failed",
            "http basic: access denied",
        }.Any((string needle) => error.Contains(needle, StringComparison.OrdinalIgnoreCase));

    // Git redraws progress with \r, which a line reader would wait for a \n that comes
    // only when the whole operation finishes. Reading by chunk and splitting both
    // terminators gets every update as it's written.
    private static async Task PumpAsync(StreamReader reader, Action<string> onLine, CancellationToken ct)
    {
        var buffer = new char[512];
        var current = new StringBuilder();
        while (true)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            for (var i = 0; i < read; i++)
            {
                var c = buffer[i];
                if (c is '\n' or '\r')
                {
                    if (current.Length > 0)
                    {
                        // Consecutive "\r\n" produce no empty line because `current` is empty at
                        // the second terminator.
                        onLine(current.ToString().Trim());
                    }
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
        }

        // Flushes the last fragment when the stream ends without a trailing terminator.
        if (current.Length > 0)
        {
            onLine(current.ToString().Trim());
        }
    }

    private static string? LastMeaningfulLine(List<string> lines)
    {
        lock (lines)
        {
            // Prefer git's own diagnosis over whatever progress line happened to land last.
            var error = lines.LastOrDefault((string line) => line.StartsWith("fatal:", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("error:", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("remote: error", StringComparison.OrdinalIgnoreCase));
            if (error is not null)
            {
                return error;
            }

            // Nothing decisive was captured — never echo a bare progress counter as the failure.
            string[] progress = ["Receiving objects", "Resolving deltas", "Counting objects", "Compressing objects", "remote: Counting", "remote: Compressing", "remote: Enumerating"];
            // Returns null when every captured line is a progress counter. The caller then falls
            // back to the exit-code message.
            return lines.LastOrDefault((string line) => line.Length > 0 && !progress.Any((string p) => line.StartsWith(p, StringComparison.Ordinal)));
        }
    }

    private static void KillQuietly(Process? process)
    {
        try
        {
            if (process is { HasExited: false })
            {
                // Killing the whole tree also stops helpers git spawned, such as ssh or
                // remote-https, which would otherwise keep the folder open.
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }

    // A cancelled or failed clone can leave a half-written tree behind. Only remove what
    // this attempt created — if the folder already existed, its contents belong to it.
    private static void CleanUp(string target, bool createdTarget)
    {
        if (!createdTarget)
        {
            return;
        }

        try
        {
            if (Directory.Exists(target))
            {
                Directory.Delete(target, recursive: true);
            }
        }
        catch
        {
        }
    }
}
