/*
 * Declares the asynchronous Docker operations BoxCar uses. These cover listing, starting,
 * stopping, removing and pruning containers, images, volumes and networks, pulling images with
 * progress, and running commands in a container. They also cover reading events, logs and stats.
 * One-shot calls return tasks or lists, while events, logs and stats are also offered as async
 * streams.
 */
using BoxCar.Core.Models;

namespace BoxCar.Core;

/// <summary>Operations BoxCar needs from a Docker engine.</summary>
public interface IDockerBackend : IDisposable
{
    Task<bool> PingAsync(CancellationToken ct = default);

    Task<IReadOnlyList<ContainerInfo>> ListContainersAsync(CancellationToken ct = default);

    Task<IReadOnlyList<ImageInfo>> ListImagesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<VolumeInfo>> ListVolumesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<NetworkInfo>> ListNetworksAsync(CancellationToken ct = default);

    Task StartContainerAsync(string id, CancellationToken ct = default);

    Task StopContainerAsync(string id, CancellationToken ct = default);

    Task RestartContainerAsync(string id, CancellationToken ct = default);

    Task RemoveContainerAsync(string id, bool force, CancellationToken ct = default);

    Task<string> InspectContainerAsync(string id, CancellationToken ct = default);

    Task PullImageAsync(string reference, IProgress<PullProgress> progress, CancellationToken ct = default);

    Task RemoveImageAsync(string id, bool force = false, CancellationToken ct = default);

    Task RemoveVolumeAsync(string name, CancellationToken ct = default);

    Task RemoveNetworkAsync(string id, CancellationToken ct = default);

    Task<PruneResult> PruneContainersAsync(CancellationToken ct = default);

    Task<PruneResult> PruneImagesAsync(CancellationToken ct = default);

    Task<PruneResult> PruneVolumesAsync(CancellationToken ct = default);

    Task<PruneResult> PruneNetworksAsync(CancellationToken ct = default);

    /// <summary>
    /// Besides the command as separate arguments, the caller passes a time limit and a cap on
    /// captured output characters.
    /// </summary>
    Task<ExecResult> ExecAsync(
        string id,
        IReadOnlyList<string> command,
        string? workingDir,
        TimeSpan timeout,
        int maxOutputChars,
        CancellationToken ct = default);

    IAsyncEnumerable<DockerEvent> MonitorEventsAsync(CancellationToken ct = default);

    /// <summary>
    /// Unlike MonitorEventsAsync, which streams, this returns a closed time window's events as one
    /// list.
    /// </summary>
    Task<IReadOnlyList<DockerEvent>> GetEventsAsync(DateTimeOffset since, DateTimeOffset until, CancellationToken ct = default);

    IAsyncEnumerable<LogLine> StreamLogsAsync(string id, bool follow, string tail = "500", CancellationToken ct = default);

    IAsyncEnumerable<StatsSample> StreamStatsAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// A default interface member: an implementation that does not declare Endpoint reports null.
    /// </summary>
    Uri? Endpoint => null;
}
