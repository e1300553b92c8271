/*
 * Runs the git command line and turns git clone progress output into one overall 0–100 progress
 * figure. CloneProgressParser finds each stderr line's phase in an ordered table and scales the
 * line's own percentage into that phase's slice of the bar. GitCli.RunAsync starts git in a given
 * folder and collects both output streams. It turns a start failure, a timeout or an exception
 * into a GitResult with exit code -1 instead of throwing. CloneRequest builds the destination
 * folder from its parent directory and folder name.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BoxCar.Core.Git;

public sealed record CloneProgress(string Step, double? Percent);

/// <summary>Pure parsers for git clone stderr progress lines.</summary>
public static partial class CloneProgressParser
{
    /// <summary>
    /// The phase ranges below end at 96, so this value marks the end of the checkout phase.
    /// </summary>
    public const double ConnectingPercent = 96;
    public const double Done = 100;
    public const string ConnectingStep = "Connecting to BoxCar";

    [GeneratedRegex("(\\d{1,3})%", RegexOptions.CultureInvariant)]
    private static partial Regex PercentPattern();

    /// <summary>
    /// Each entry maps a line prefix to a displayed step and a slice from Lo to Hi of the overall
    /// bar. Entries are tried in order, and the first prefix that matches, ignoring case, wins.
    /// Updating files and Checking out files share one slice.
    /// </summary>
    private static readonly (string Prefix, string Step, double Lo, double Hi)[] Phases =
    {
        ("remote: Enumerating objects", "Counting objects", 0, 4),
        ("remote: Counting objects", "Counting objects", 4, 10),
        ("remote: Compressing objects", "Counting objects", 10, 18),
        ("Receiving objects", "Receiving objects", 18, 72),
        ("Resolving deltas", "Resolving deltas", 72, 92),
        ("Updating files", "Checking out files", 92, 96),
        ("Checking out files", "Checking out files", 92, 96),
        ("Counting objects", "Counting objects", 4, 10),
        ("Compressing objects", "Counting objects", 10, 18),
    };

    public static CloneProgress? Parse(string line)
    {
        string trimmed = line.Trim();
        foreach ((string prefix, string step, double lo, double hi) in Phases)
        {
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            Match match = PercentPattern().Match(trimmed);
            // A line from a known phase that has no percentage still reports its step, but with no
            // figure.
            if (!match.Success) return new CloneProgress(step, null);
            int raw = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // This scales the line's percentage into the slice: 'Receiving objects: 50% (5/10)'
            // gives 18 + (72 − 18) × 50 / 100 = 45. A reading above 100, such as 999%, is clamped,
            // so it maps to the top of the slice.
            int value = Math.Clamp(raw, 0, 100);
            return new CloneProgress(step, lo + (hi - lo) * value / Done);
        }
        return null;
    }
}

public sealed record GitResult(int ExitCode, string StdOut, string StdErr)
{
    public bool Success => ExitCode == 0;
}

public static class GitCli
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>Runs `git -C workingDir &lt;args&gt;` with terminal prompts and optional locks
    /// disabled, giving up after a short timeout.</summary>
    public static async Task<GitResult> RunAsync(string workingDir, string args, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "git",
            // An argument list, so a folder with a quote or a trailing backslash reaches git as is.
            ArgumentList = { "-C", workingDir },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        psi.Environment["GIT_OPTIONAL_LOCKS"] = "0";
        // The args string is split on spaces and each token is added after -C, so every
        // space-separated word reaches git as its own argument.
        foreach (var arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(arg);

        try
        {
            using var process = Process.Start(psi);
            if (process is null) return new GitResult(-1, "", "failed to start git");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Timeout);
            // A git that outlives the limit or the caller is killed rather than left running.
            using var kill = cts.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });
            // Both streams are read while the code waits for exit, so neither pipe fills up and
            // stalls git.
            Task<string> stdOut = process.StandardOutput.ReadToEndAsync(cts.Token);
            Task<string> stdErr = process.StandardError.ReadToEndAsync(cts.Token);
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            int exitCode = process.ExitCode;
            string output = await stdOut.ConfigureAwait(false);
            string err = await stdErr.ConfigureAwait(false);
            return new GitResult(exitCode, output, err);
        }
        catch (OperationCanceledException) { return new GitResult(-1, "", "git timed out"); }
        catch (Exception ex) { return new GitResult(-1, "", ex.Message); }
    }
}

/// <summary>Everything needed to clone an app repo into its library folder.
/// <see cref="AuthorizationHeader"/> is an optional authorization header for the clone.</summary>
public sealed record CloneRequest(string Url, string ParentDirectory, string FolderName)
{
    public string? AuthorizationHeader { get; init; }

    /// <summary>
    /// Both parts are trimmed and any trailing separator is dropped: a ParentDirectory of ' /apps/
    /// ' and a FolderName of 'demo ' give /apps/demo.
    /// </summary>
    public string TargetPath => Path.Combine(Path.TrimEndingDirectorySeparator(ParentDirectory.Trim()), FolderName.Trim());
}

public sealed record CloneResult(bool Success, string Path, string Error);
