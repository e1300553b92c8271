/*
 * Gives mock mode an engine host with no engine behind it. Status starts at Stopped, and
 * StartAsync and StopAsync set it synchronously and return completed tasks.
 */
using BoxCar.Core.Models;

namespace BoxCar.Core;

/// <summary>Engine host used in mock mode; starting and stopping only flip the status.</summary>
public sealed class NullEngineHost : IEngineHost, IDisposable
{
    public string StatusDetail => "mock engine";

    public event EventHandler<EngineStatus>? StatusChanged;

    public EngineStatus Status { get; private set; } = EngineStatus.Stopped;

    public Task StartAsync(CancellationToken ct = default)
    {
        // StatusChanged fires on every call, even when the status was already Running.
        Status = EngineStatus.Running;
        StatusChanged?.Invoke(this, Status);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        Status = EngineStatus.Stopped;
        StatusChanged?.Invoke(this, Status);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }
}
