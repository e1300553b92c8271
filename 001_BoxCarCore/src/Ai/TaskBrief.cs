/*
 * Turns a resolved debug target into a Markdown brief for an AI agent, plus a one-line pointer
 * prompt that refers to it. Build writes a heading and an intro. It then adds optional sections
 * for the working directory, container, repository and related containers, always a logs section,
 * and a closing note on the live MCP tools. Logs go through CondenseLogs, which strips, truncates,
 * collapses repeats and trims from the oldest end. Pointer takes the brief file's path from the
 * caller and folds it into a single-line prompt.
 */
using System.Text;
using BoxCar.Core.Git;
using BoxCar.Core.Models;

namespace BoxCar.Core.Ai;

/// <summary>What a debug action is debugging, resolved by the caller into concrete parts.</summary>
public sealed record BriefTarget
{
    /// <summary>The brief's heading; also named in the pointer when there is no container.</summary>
    public required string Title { get; init; }

    /// <summary>
    /// When null, Build uses the generic intro and Pointer names Title instead of a container.
    /// </summary>
    public ContainerInfo? Container { get; init; }
    public RepoInfo? Repo { get; init; }

    /// <summary>Other containers in the same compose project, for situational context.</summary>
    public IReadOnlyList<ContainerInfo> RelatedContainers { get; init; } = Array.Empty<ContainerInfo>();

    /// <summary>
    /// Raw lines, condensed by CondenseLogs before writing; an empty list still yields a logs
    /// section reading "(no log output)".
    /// </summary>
    public IReadOnlyList<LogLine> Logs { get; init; } = Array.Empty<LogLine>();
    /// <summary>
    /// Mentioned in the brief only when non-empty.
    /// </summary>
    public string? WorkingDirectory { get; init; }
}

/// <summary>Log condensation limits. Defaults hold a brief to a few KB.</summary>
public sealed record BriefOptions(int MaxLogLines = 120, int MaxLogChars = 8000, int MaxLineChars = 500);

/// <summary>
/// Builds the brief a debug action hands to an AI agent, and the short pointer prompt that
/// refers to the written brief. Pure text building: no Docker, no UI, no I/O.
/// </summary>
public static class TaskBrief
{
    public static string Build(BriefTarget target, BriefOptions? options = null)
    {
        // Null options fall back to the record defaults: 120 lines, 8000 chars in total, 500 per
        // line.
        options ??= new BriefOptions();

        var brief = new StringBuilder();
        brief.AppendLine($"# Debug brief: {target.Title}");
        brief.AppendLine();
        brief.AppendLine(
            target.Container is not null
                ? @"A container in this project is misbehaving. Diagnose the root cause from the evidence below and fix it in this repository."
                : @"Something in this project needs attention. Use the evidence below, then diagnose and fix it in this repository.");
        if (target.WorkingDirectory is { Length: > 0 })
        {
            brief.AppendLine();
            brief.AppendLine($"Your shell is already in `{target.WorkingDirectory}`.");
        }

        if (target.Container is { } container)
        {
            AppendContainer(brief, container);
        }

        if (target.Repo is { } repo)
        {
            AppendRepo(brief, repo);
        }

        // Runs even without a subject container, in which case no related container is filtered
        // out.
        AppendRelated(brief, target.RelatedContainers, target.Container);
        // The logs section is always written, unlike the sections above.
        AppendLogs(brief, target.Logs, options);

        brief.AppendLine();
        brief.AppendLine(@"## Live data");
        brief.AppendLine();
        brief.AppendLine(@"If BoxCar's MCP tools are available, prefer them over this snapshot:");
        brief.AppendLine(@"`container_logs` for a fresh tail, `repo_for_container` to confirm the source checkout,");
        brief.AppendLine(@"and `compose_rebuild_service` to rebuild and restart after you change the code.");
        return brief.ToString();
    }

    /// <summary>
    /// The short per-action prompt: the optional question, the debug subject, and the brief
    /// file path, kept on a single line.
    /// </summary>
    public static string Pointer(BriefTarget target, string briefFilePath, string? question = null)
    {
        string subject;
        var container = target.Container;
        if (container == null)
        {
            // Title is sanitized so that a newline in it cannot split the pointer.
            subject = @"Debug '" + Sanitize(target.Title) + @"'.";
        }
        else
        {
            // Example: Name "api", Status "Exited (1)", project "web" gives "Debug container 'api'
            // (Exited (1), compose project web)."; without a project the comma part is left out.
            subject = @"Debug container '" + container.Name +
                      @"' (" + Sanitize(container.Status) +
                      (container.ComposeProject is { } project ? @", compose project " + Sanitize(project) : "") +
                      @").";
        }

        // A null or empty question adds nothing; otherwise the sanitized question and a space go
        // before the subject.
        var ask = @"" + (question is { Length: > 0 } ? Sanitize(question) + @" " : "");
        return $"{ask}{subject} " +
               $"Full brief with recent logs and repo state: {briefFilePath} " +
               @"— read that file, then diagnose and fix the problem in this repository.";
    }

    /// <summary>
    /// Folds logs to plain text: recent lines, repeated-line collapse, per-line and total
    /// caps. A follow tail opened after the crash, or a restart loop's identical banner
    /// dozens of times, must not turn a brief into noise.
    /// </summary>
    public static IReadOnlyList<string> CondenseLogs(IEnumerable<LogLine> lines, BriefOptions options)
    {
        var condensed = new List<string>();
        foreach (var line in lines)
        {
            // Trailing whitespace is trimmed before any comparison, so lines that differ only in
            // trailing spaces count as repeats below.
            var text = AnsiParser.Strip(line.Text).TrimEnd();
            if (text.Length > options.MaxLineChars)
            {
                // Example: with MaxLineChars 500, a 620-char line keeps its first 500 chars
                // followed by "… (+120 chars)".
                text = $"{text[..options.MaxLineChars]}… (+{text.Length - options.MaxLineChars} chars)";
            }

            // The ERR prefix is added before collapsing, so a stderr line never merges with an
            // identical stdout line.
            condensed.Add(line.IsStdErr ? @"ERR " + text : text);
        }

        var collapsed = new List<string>();
        for (var i = 0; i < condensed.Count; i++)
        {
            var run = 1;
            // Only adjacent equal entries merge. Example: A, A, A, B becomes "A   (×3)", B.
            while (i + run < condensed.Count && condensed[i + run] == condensed[i])
            {
                run++;
            }

            collapsed.Add(run > 1 ? $"{condensed[i]}   (×{run})" : condensed[i]);
            // Skips the rest of the run; with the loop's i++, the next pass starts at the first
            // different line.
            i += run - 1;
        }

        // Keeps the newest MaxLogLines entries by dropping from the front.
        var capped = collapsed.Count > options.MaxLogLines
            ? collapsed.GetRange(collapsed.Count - options.MaxLogLines, options.MaxLogLines)
            : collapsed;
        // Each line costs its length plus one for the newline.
        var total = capped.Sum(l => l.Length + 1);
        var from = 0;
        // Drops the oldest lines until the total fits. Example: three 3000-char lines cost 9003 >
        // 8000, and dropping one leaves 6002.
        while (from < capped.Count && total > options.MaxLogChars)
        {
            total -= capped[from].Length + 1;
            from++;
        }

        var kept = capped.GetRange(from, capped.Count - from);
        // Added when either the line cap or the character cap dropped something; the marker itself
        // is not counted against MaxLogChars.
        if (from > 0 || collapsed.Count > capped.Count)
        {
            kept.Insert(0, @"… earlier lines omitted");
        }

        return kept;
    }

    private static void AppendContainer(StringBuilder brief, ContainerInfo container)
    {
        brief.AppendLine();
        brief.AppendLine(@"## Container");
        brief.AppendLine();
        brief.AppendLine($"- Name: {container.Name}");
        brief.AppendLine($"- Image: {container.Image}");
        brief.AppendLine($"- State: {container.State} — {container.Status}");
        // Converted to local time and shown to the minute.
        brief.AppendLine($"- Created: {container.Created.ToLocalTime():yyyy-MM-dd HH:mm}");
        if (container.ComposeProject is { } project)
        {
            brief.AppendLine($"- Compose project: {project}");
        }

        if (container.ComposeService is { } service)
        {
            brief.AppendLine($"- Compose service: {service}");
        }

        if (container.ComposeWorkingDir is { } workingDir)
        {
            brief.AppendLine($"- Compose working dir: {workingDir}");
        }

        if (container.Ports.Count > 0)
        {
            brief.AppendLine($"- Ports: {string.Join(@", ", container.Ports.Select(p => p.Display))}");
        }
    }

    private static void AppendRepo(StringBuilder brief, RepoInfo repo)
    {
        brief.AppendLine();
        brief.AppendLine(@"## Repository");
        brief.AppendLine();
        brief.AppendLine($"- Path: {repo.Path}");
        // A null Branch is reported as detached HEAD.
        brief.AppendLine($"- Branch: {repo.Branch ?? @"detached HEAD"}");
        brief.AppendLine($"- Uncommitted changes: {repo.DirtyCount} file(s)");
        // The line is written only when either count is positive; a null count is printed as 0.
        if (repo.Ahead is > 0 || repo.Behind is > 0)
        {
            brief.AppendLine($"- Upstream: {repo.Ahead ?? 0} ahead, {repo.Behind ?? 0} behind");
        }

        if (repo.LastCommitSha is { } sha)
        {
            brief.AppendLine($"- Last commit: {sha} — {repo.LastCommitSubject}");
        }
    }

    private static void AppendRelated(StringBuilder brief, IReadOnlyList<ContainerInfo> related, ContainerInfo? subject)
    {
        // Excludes the subject by Id; with no subject, every related container is listed.
        var others = related.Where(c => subject is null || c.Id != subject.Id).ToList();
        if (others.Count == 0)
        {
            return;
        }

        brief.AppendLine();
        brief.AppendLine(@"## Other containers in this project");
        brief.AppendLine();
        foreach (var other in others)
        {
            brief.AppendLine($"- {other.Name}: {other.Status}");
        }
    }

    private static void AppendLogs(StringBuilder brief, IReadOnlyList<LogLine> logs, BriefOptions options)
    {
        brief.AppendLine();
        brief.AppendLine(@"## Recent logs");
        brief.AppendLine();
        var lines = CondenseLogs(logs, options);
        if (lines.Count == 0)
        {
            brief.AppendLine(@"(no log output)");
            return;
        }

        // Lines are fenced so that the Markdown renders them verbatim.
        brief.AppendLine(@"```");
        foreach (var line in lines)
        {
            brief.AppendLine(line);
        }

        brief.AppendLine(@"```");
    }

    /// <summary>Keeps the pointer single-line and short however odd the container's own values are.</summary>
    private static string Sanitize(string value)
    {
        // Example: "a\nb`c" becomes "a b'c"; anything longer than 120 chars is cut to 120.
        var cleaned = value.Replace('\r', ' ').Replace('\n', ' ').Replace('`', '\'');
        return cleaned.Length > 120 ? cleaned[..120] : cleaned;
    }
}
