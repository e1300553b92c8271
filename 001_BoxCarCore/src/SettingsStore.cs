using System.Text.Json;
using System.Text.Json.Serialization;
using BoxCar.Core.Models;

namespace BoxCar.Core;

/// <summary>Last-known containers/images/volumes/networks, used to paint the window instantly on cold start.</summary>
public sealed class StateSnapshot
{
    public List<ContainerInfo> Containers { get; init; } = [];
    public List<ImageInfo> Images { get; init; } = [];
    public List<VolumeInfo> Volumes { get; init; } = [];
    public List<NetworkInfo> Networks { get; init; } = [];
    public DateTimeOffset SavedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>Persists <see cref="StateSnapshot"/> to a JSON cache file under the app's data dir.</summary>
public sealed class StateCache
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Lock _gate = new();
    private readonly string _path;
    private StateSnapshot? _pending;
    private Timer? _flushTimer;

    public StateCache(string? path = null) => _path = path ?? AppPaths.StateCacheFile;

    public StateSnapshot? TryLoad()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<StateSnapshot>(File.ReadAllText(_path), Options)
                : null;
        }
        catch { return null; }
    }

    public void Save(StateSnapshot snapshot)
    {
        lock (_gate)
        {
            // Only the newest snapshot is kept; earlier ones saved before the flush are dropped.
            _pending = snapshot;
            // Coalesce bursts of changes during a snapshot cycle into a single write.
            _flushTimer ??= new Timer(_ => Flush(), null, dueTime: 500, period: Timeout.Infinite);
        }
    }

    private void Flush()
    {
        StateSnapshot? snapshot;
        lock (_gate)
        {
            snapshot = _pending;
            _pending = null;
            // Cleared under the lock so a Save arriving after this point starts a new timer
            // instead of being lost.
            _flushTimer?.Dispose();
            _flushTimer = null;
        }
        // Null only if the pending snapshot was already taken, so there is nothing to write.
        if (snapshot == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            // Writing goes outside the lock so callers of Save never wait on disk.
            File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot, Options));
            File.Move(tmp, _path, overwrite: true);
        }
        catch { /* cache is non-essential: a failed write only costs a cold start */ }
    }
}
