using System.IO;
using System.Threading.Tasks;
using BoxCar.App.ViewModels;
using BoxCar.Core;
using BoxCar.Core.Ai;
using BoxCar.Core.Git;
using BoxCar.Core.Models;

namespace BoxCar.App;

/// <summary>
/// "Debug with AI": writes a brief of the container or repo through TaskBrief and BriefStore,
/// then opens the default agent in a Terminal tab at the working folder, pointed at that brief.
/// </summary>
public sealed class AgentHandoff(AppServices services, TerminalViewModel terminal, Action showTerminal)
{
    /// <summary>Agents must be on, and the container must have a folder to open the agent in.</summary>
    public bool CanDebug(ContainerInfo container) =>
        services.AgentsEnabled && container.ComposeWorkingDir is not null;

    public Task DebugContainerAsync(ContainerInfo container, IReadOnlyList<LogLine>? logs = null, string? prompt = null)
    {
        if (!CanDebug(container)) return Task.CompletedTask;
        // The rest of the compose project rides along as context.
        var related = container.ComposeProject is { } project
            ? services.Store.Containers.Items.Where(c => c.ComposeProject == project).ToList()
            : [];
        var target = new BriefTarget
        {
            Title = container.Name,
            Container = container,
            RelatedContainers = related,
            Logs = logs ?? [],
            WorkingDirectory = container.ComposeWorkingDir,
        };
        Open(target, container.ComposeWorkingDir!, container.ComposeProject ?? container.Name, prompt);
        return Task.CompletedTask;
    }

    public Task DebugRepoAsync(RepoInfo repo, IReadOnlyList<ContainerInfo> linked)
    {
        if (!services.AgentsEnabled) return Task.CompletedTask;
        var target = new BriefTarget
        {
            Title = repo.Name,
            Repo = repo,
            RelatedContainers = linked,
            WorkingDirectory = repo.Path,
        };
        Open(target, repo.Path, repo.Name, null);
        return Task.CompletedTask;
    }

    private void Open(BriefTarget target, string folder, string name, string? prompt)
    {
        var file = new BriefStore(Path.Combine(AppPaths.Root, "briefs")).Write(TaskBrief.Build(target), target.Title);
        var pointer = TaskBrief.Pointer(target, file, prompt);
        var agent = AgentCatalog.Resolve(services.Settings.Current.DefaultAgent);
        terminal.OpenAgent(folder, name, agent.Id, agent.DisplayName,
            agent.Command + " " + ShellQuote.ForCurrentPlatform(pointer));
        showTerminal();
    }
}
