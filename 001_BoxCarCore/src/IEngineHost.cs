using BoxCar.Core.Models;

namespace BoxCar.Core;

/// <summary>A host that can start and stop a container engine and report its status.</summary>
public interface IEngineHost : IDisposable
{
    /// <summary>
    /// Status is the current value; StatusChanged carries the new value on each transition.
    /// </summary>
    EngineStatus Status { get; }

    string? StatusDetail { get; }

    event EventHandler<EngineStatus> StatusChanged;

    Task StartAsync(CancellationToken ct = default);

    Task StopAsync(CancellationToken ct = default);
}

/// <summary>An engine host whose engine BoxCar owns, with its resources, restart and reset.</summary>
public interface IOwnedEngineHost : IEngineHost, IDisposable
{
    EngineResources ActiveResources { get; }

    /// <summary>
    /// Resolve maps settings to resources; ActiveResources reports what is currently in use, and
    /// the two can differ until a restart.
    /// </summary>
    EngineResources Resolve(UserSettings settings);

    Task RestartAsync(CancellationToken ct = default);

    Task ResetAsync(CancellationToken ct = default);

    /// <summary>
    /// ResourceNote accompanies ActiveResources as display text.
    /// </summary>
    string ResourceNote { get; }
}
