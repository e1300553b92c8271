using BoxCar.Core;
using BoxCar.Core.Backends;
using BoxCar.Core.Git;
using BoxCar.Core.Operations;

namespace BoxCar.Cli.Commands;

/// <summary>
/// What every command shares for one run: the writers, the --json switch, the settings and the
/// engine. The engine is connected on first use, so commands that never touch it (config path,
/// gui, mcp install) run with no engine at all; it is disposed with the context.
/// </summary>
internal sealed class CliContext(TextWriter output, TextWriter error, SettingsStore settings, Func<HeadlessBackend> connect) : IDisposable
{
    private readonly Lazy<HeadlessBackend> _headless = new(connect);
    private readonly GitRepoService _git = new();
    private EngineOperations? _engine;
    private StackOperations? _stacks;
    private RepoOperations? _repos;

    public TextWriter Out { get; } = output;
    public TextWriter Err { get; } = error;

    /// <summary>Set from the global --json option once the command line is parsed.</summary>
    public bool Json { get; set; }

    /// <summary>Read while the commands are built (the mcp group hides without it), so it is fixed up front.</summary>
    public bool AgentsEnabled { get; } = FeatureFlags.Agents;

    public SettingsStore Settings { get; } = settings;
    public HeadlessBackend Headless => _headless.Value;
    public IDockerBackend Backend => Headless.Backend;
    public EngineOperations Engine => _engine ??= new(Backend);
    public StackOperations Stacks => _stacks ??= new(Backend, Settings, _git);
    public RepoOperations Repos => _repos ??= new(Backend, Settings, _git);

    /// <summary>Closes the engine connection, if one was made.</summary>
    public void Dispose()
    {
        if (_headless.IsValueCreated) _headless.Value.Backend.Dispose();
    }
}
