using BoxCar.Core.Ai;

namespace BoxCar.Core;

/// <summary>
/// Lists and reads a container's filesystem.
/// </summary>
/// <remarks>
/// Works over <see cref="IDockerBackend.ExecAsync"/>, running <c>ls</c> inside the container
/// and parsing its output with <see cref="ContainerFileListing"/>.
/// </remarks>
public sealed class ContainerFiles(IDockerBackend backend)
{
    /// <summary>The filesystem root the browser opens at.</summary>
    public const string Root = "/";

    /// <summary>
    /// Shared by listing and reading so a hung exec can't block the browser indefinitely.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Bounded, so a directory with many thousands of entries can't blow out memory or stall the UI.
    /// </summary>
    private const int ListingCharLimit = 512 * 1024;

    /// <summary>
    /// Lists one directory; failures come back as an empty listing with an error.
    /// </summary>
    public async Task<ContainerDirectory> ListAsync(string containerId, string path, CancellationToken ct = default)
    {
        // The path is quoted so spaces and shell metacharacters reach ls as one argument.
        var command = $"ls -lA {ShellQuote.Posix(path)}";

        ExecResultOrError outcome;
        try
        {
            var r = await backend.ExecAsync(
                containerId,
                ["/bin/sh", "-c", command],
                workingDir: null, CommandTimeout, maxOutputChars: ListingCharLimit, ct);
            outcome = new(r.ExitCode, r.Output, r.TimedOut, null);
        }
        catch (Exception ex)
        {
            // An exception has no exit code, so ExitCode is null and Failure carries the message.
            outcome = new(null, "", false, ex.Message);
        }

        // Checks run in order: thrown failure, then timeout, then non-zero exit, so each gets its
        // own message.
        if (outcome.Failure is { } fail)
        {
            return new ContainerDirectory(
                path,
                (IReadOnlyList<ContainerFileEntry>)[],
                $"Could not read {path}: {fail}");
        }

        if (outcome.TimedOut)
        {
            return new ContainerDirectory(path, (IReadOnlyList<ContainerFileEntry>)[], $"Listing {path} timed out.");
        }

        // Distinguish a genuinely empty directory from one we could not read — exit 0 with
        // no output is the former, anything else the latter, and the user should see which.
        if (outcome.ExitCode is not 0)
        {
            // The output comes back as the error text; with no output a missing-shell hint is
            // shown.
            return new ContainerDirectory(path, (IReadOnlyList<ContainerFileEntry>)[], DescribeFailure(path, outcome.Output));
        }

        return new ContainerDirectory(path, ContainerFileListing.Parse(outcome.Output));
    }

    /// <summary>First bytes of a file, as text.</summary>
    /// <remarks>
    /// <c>head -c</c> rather than <c>cat</c> so a huge log can't flood the panel.
    /// </remarks>
    public async Task<string> ReadTextAsync(string containerId, string path, int maxBytes, CancellationToken ct = default)
    {
        // maxBytes also caps the exec's captured characters, so the two limits match.
        var command = $"head -c {maxBytes} {ShellQuote.Posix(path)}";

        try
        {
            var r = await backend.ExecAsync(
                containerId,
                ["/bin/sh", "-c", command],
                workingDir: null, CommandTimeout, maxOutputChars: maxBytes, ct);

            if (r.TimedOut) return $"(timed out reading {path})";

            // A non-zero exit returns the error text as the content, so callers get a string
            // either way.
            return r.ExitCode is 0 ? r.Output : DescribeFailure(path, r.Output);
        }
        catch (Exception ex)
        {
            return $"(could not read {path}: {ex.Message})";
        }
    }

    private static string DescribeFailure(string path, string output)
    {
        // Whitespace-only output counts as empty and falls through to the generic hint.
        var trimmed = output.Trim();
        if (trimmed.Length > 0)
        {
            return trimmed;
        }

        return $"Could not read {path}. This image may not contain a shell — scratch and distroless images can't be browsed this way.";
    }

    /// <summary>Joins a directory and an entry name with a single slash.</summary>
    public static string Combine(string directory, string name)
    {
        // Combine("/", "etc") gives "/etc" and Combine("/etc", "hosts") gives "/etc/hosts".
        if (!directory.EndsWith('/'))
        {
            return directory + "/" + name;
        }

        return directory + name;
    }

    /// <summary>The directory above <paramref name="path"/>, or the root.</summary>
    public static string Parent(string path)
    {
        // Trailing slashes are removed first, so Parent("/etc/") is "/".
        var trimmed = path.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        // A slash at index 0 means the parent is the root, e.g. Parent("/etc") returns Root; a
        // path without a slash does too.
        if (slash > 0)
        {
            return trimmed[..slash];
        }

        return Root;
    }

    private readonly record struct ExecResultOrError(int? ExitCode, string Output, bool TimedOut, string? Failure);
}
