using System.IO;
using BoxCar.Core.Git;
using BoxCar.Core.Models;

namespace BoxCar.Core.Compose;

public sealed record ComposeTarget(
    string Project,
    string WorkingDir,
    IReadOnlyList<string> ConfigFiles,
    IReadOnlyList<string> Services,
    /// <summary>Repo that owns WorkingDir and every compose file.</summary>
    string RepoPath);

public static class ComposeScope
{
    /// <summary>
    /// Works out which repo a compose project is inside, and whether the model may act on it: it is
    /// corralled only when its working directory and every compose file sit inside one known repo.
    /// </summary>
    public static ComposeTarget? Resolve(
        string project,
        IReadOnlyList<ContainerInfo> containers,
        IReadOnlyList<RepoInfo> repos,
        out string? refusalReason)
    {
        refusalReason = null;
        // The name is trimmed, and matched exactly and case-sensitively against each container's
        // compose label.
        var name = project.Trim();
        if (name.Length == 0)
        {
            refusalReason = "No compose project named.";
            return null;
        }

        var owned = containers.Where(c => c.ComposeProject == name).ToList();
        if (owned.Count == 0)
        {
            refusalReason = $"No containers belong to compose project '{name}'. Use list_containers.";
            return null;
        }

        // The first container whose working directory exists on this machine decides it; other
        // containers may report different ones.
        var workingDir = owned.Select(c => c.ComposeWorkingDir)
            .FirstOrDefault(d => d is { Length: > 0 } && Directory.Exists(d));
        if (workingDir is null)
        {
            refusalReason = $"Compose project '{name}' has no working directory on this machine.";
            return null;
        }

        // The repo the work lives in is the one holding its working directory; the rest follow.
        var repo = repos.FirstOrDefault(r => GitParsing.PathIsWithin(r.Path, workingDir));
        if (repo is null)
        {
            refusalReason = $"'{name}' runs from {workingDir}, which is not inside a repo connected to BoxCar. " +
                            "Add it on the Repos page first.";
            return null;
        }

        // Compose files missing on disk are dropped silently; only existing ones are checked and
        // passed on with -f.
        var files = owned.SelectMany(c => c.ComposeConfigFiles).Distinct(StringComparer.Ordinal)
            .Where(File.Exists).ToList();
        // Every remaining file must sit inside the same repo as the working directory, or the
        // whole project is refused.
        var outside = files.FirstOrDefault(f => !GitParsing.PathIsWithin(repo.Path, f));
        if (outside is not null)
        {
            refusalReason = $"'{name}' uses a compose file outside the repo: {outside}.";
            return null;
        }

        // Sorted and deduplicated ordinally, so the known-services list in refusals stays stable.
        var services = owned.Select(c => c.ComposeService)
            .Where(s => s is { Length: > 0 })
            .Select(s => s!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();

        return new ComposeTarget(name, workingDir, files, services, repo.Path);
    }

    // No requested services means the whole project.
    public static IReadOnlyList<string> ValidateServices(
        ComposeTarget target, IReadOnlyList<string>? requested, out string? refusalReason)
    {
        refusalReason = null;
        // Null or empty means the whole project, and refusalReason stays null. An empty return
        // also follows a refusal, so callers must check refusalReason.
        if (requested is null || requested.Count == 0) return Array.Empty<string>();
        var unknown = requested.Where(s => !target.Services.Contains(s, StringComparer.Ordinal)).ToList();
        if (unknown.Count > 0)
        {
            refusalReason = $"Unknown service(s) in '{target.Project}': {string.Join(", ", unknown)}. " +
                            $"Known services: {string.Join(", ", target.Services)}.";
            return Array.Empty<string>();
        }
        // Returns a copy, keeping the request's order and any duplicates.
        return [.. requested];
    }
}
