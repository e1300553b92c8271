/*
 * Keeps observable caches of containers, images, volumes and networks in step with a Docker
 * backend. Start seeds the caches from the last saved snapshot and launches a background loop. The
 * loop waits for a ping, does a full reconcile, then applies the backend's event stream one event
 * at a time, with a periodic full reconcile alongside. When the stream ends or fails, IsLive turns
 * false and the loop retries after a second until Dispose cancels it. Reconciles and container or
 * image events save a fresh snapshot to the StateCache.
 */
using DynamicData;
using DynamicData.Binding;
using BoxCar.Core.Models;

namespace BoxCar.Core.Services;

public sealed class DockerStore : IDisposable
{
    private readonly IDockerBackend _backend;
    private readonly StateCache _stateCache;
    private readonly CancellationTokenSource _cts = new();
    private Task? _runLoop;

    public bool IsLive { get; private set; }
    public event EventHandler? LiveChanged;

    /// <summary>
    /// Containers, images and networks are keyed by Id and volumes by Name, so AddOrUpdate replaces
    /// the entry with the same key.
    /// </summary>
    public SourceCache<ContainerInfo, string> Containers { get; } = new(c => c.Id);
    public SourceCache<ImageInfo, string> Images { get; } = new(i => i.Id);
    public SourceCache<VolumeInfo, string> Volumes { get; } = new(v => v.Name);
    public SourceCache<NetworkInfo, string> Networks { get; } = new(n => n.Id);

    public DateTimeOffset? LastUpdatedUtc { get; private set; }
    public IDockerBackend Backend => _backend;

    public DockerStore(IDockerBackend backend, StateCache stateCache)
    {
        _backend = backend;
        _stateCache = stateCache;
    }

    /// <summary>
    /// Cached items appear before the backend is contacted, and LastUpdatedUtc shows the snapshot's
    /// SavedAt until the first reconcile.
    /// </summary>
    public void Start()
    {
        var cached = _stateCache.TryLoad();
        if (cached is not null)
        {
            Containers.AddOrUpdate(cached.Containers);
            Images.AddOrUpdate(cached.Images);
            Volumes.AddOrUpdate(cached.Volumes);
            Networks.AddOrUpdate(cached.Networks);
            LastUpdatedUtc = cached.SavedAt;
        }

        _runLoop = Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Polls every 500 ms until the backend answers. Cancelling here ends the loop
                // through the OperationCanceledException filter below.
                while (!await _backend.PingAsync(ct).ConfigureAwait(false))
                    await Task.Delay(500, ct).ConfigureAwait(false);

                await ReconcileAsync(ct).ConfigureAwait(false);
                SetLive(true);

                // safety-net reconcile in case an event is missed
                using var reconcileTimer = new PeriodicTimer(TimeSpan.FromSeconds(60));
                // The timer is disposed when this iteration's scope ends, which makes
                // WaitForNextTickAsync return false. That stops this task before a reconnect
                // starts its own.
                _ = Task.Run(async () =>
                {
                    while (await reconcileTimer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                        await ReconcileAsync(ct).ConfigureAwait(false);
                }, ct);

                await foreach (var evt in _backend.MonitorEventsAsync(ct).ConfigureAwait(false))
                    await ApplyEventAsync(evt, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { }

            // Reached when the event stream ends or any non-cancellation error occurs; the store
            // is marked not live, and the loop retries after a one-second pause.
            SetLive(false);
            try { await Task.Delay(1000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task ReconcileAsync(CancellationToken ct = default)
    {
        var containers = await _backend.ListContainersAsync(ct).ConfigureAwait(false);
        var images = await _backend.ListImagesAsync(ct).ConfigureAwait(false);
        var volumes = await _backend.ListVolumesAsync(ct).ConfigureAwait(false);
        var networks = await _backend.ListNetworksAsync(ct).ConfigureAwait(false);

        // Load replaces each cache's contents and removes items the backend no longer lists. All
        // four lists are fetched before any cache changes, so a failed fetch leaves every cache
        // untouched.
        Containers.Edit(u => u.Load(containers));
        Images.Edit(u => u.Load(images));
        Volumes.Edit(u => u.Load(volumes));
        Networks.Edit(u => u.Load(networks));

        LastUpdatedUtc = DateTimeOffset.UtcNow;
        _stateCache.Save(new StateSnapshot
        {
            Containers = [.. containers],
            Images = [.. images],
            Volumes = [.. volumes],
            Networks = [.. networks],
        });
    }

    /// <summary>
    /// Container events refresh only the affected container, found in a full listing; if it is
    /// absent, the container is removed. Image, volume and network events reload their whole list,
    /// but only container and image changes are saved right away. Errors other than cancellation
    /// are swallowed, so the event loop keeps running.
    /// </summary>
    internal async Task ApplyEventAsync(DockerEvent evt, CancellationToken ct)
    {
        try
        {
            switch (evt.Type)
            {
                case "container":
                    if (evt.Action == "destroy")
                    {
                        Containers.RemoveKey(evt.ActorId);
                    }
                    else
                    {
                        var fresh = (await _backend.ListContainersAsync(ct).ConfigureAwait(false))
                            .FirstOrDefault(c => c.Id == evt.ActorId);
                        if (fresh is not null) Containers.AddOrUpdate(fresh);
                        else Containers.RemoveKey(evt.ActorId);
                    }
                    PersistSnapshot();
                    break;
                case "image":
                {
                    var images = await _backend.ListImagesAsync(ct).ConfigureAwait(false);
                    Images.Edit(u => u.Load(images));
                    PersistSnapshot();
                    break;
                }
                case "volume":
                {
                    var volumes = await _backend.ListVolumesAsync(ct).ConfigureAwait(false);
                    Volumes.Edit(u => u.Load(volumes));
                    break;
                }
                case "network":
                {
                    var networks = await _backend.ListNetworksAsync(ct).ConfigureAwait(false);
                    Networks.Edit(u => u.Load(networks));
                    break;
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }

    /// <summary>
    /// Saves what the caches hold now, not a new listing, so the snapshot includes whatever volume
    /// and network state the last reload left.
    /// </summary>
    private void PersistSnapshot()
    {
        LastUpdatedUtc = DateTimeOffset.UtcNow;
        _stateCache.Save(new StateSnapshot
        {
            Containers = [.. Containers.Items],
            Images = [.. Images.Items],
            Volumes = [.. Volumes.Items],
            Networks = [.. Networks.Items],
        });
    }

    private void SetLive(bool live)
    {
        // Raises LiveChanged only on a real transition, so repeated failures in the retry loop do
        // not fire it again.
        if (IsLive == live) return;
        IsLive = live;
        LiveChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Cancelling first signals the run loop and the timer task to stop; the caches are disposed
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
        Containers.Dispose();
        Images.Dispose();
        Volumes.Dispose();
        Networks.Dispose();
    }
}
