using System.Text.Json;

namespace BoxCar.Core.Secrets;

/// <summary>
/// Secrets in one JSON file under the data root, readable by this account only on Unix — the
/// store that works on every OS. Writes are atomic (.tmp then move), like the settings file.
/// </summary>
public sealed class FileSecretStore(string? path = null) : ISecretStore
{
    private readonly string _path = path ?? Path.Combine(AppPaths.Root, "secrets.json");
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string Description => "BoxCar secrets file (" + _path + ")";

    public async Task<string?> GetAsync(string key, CancellationToken ct = default) =>
        (await ReadAsync(ct).ConfigureAwait(false)).GetValueOrDefault(key);

    public Task SetAsync(string key, string value, CancellationToken ct = default) =>
        ChangeAsync(all => all[key] = value, ct);

    public Task DeleteAsync(string key, CancellationToken ct = default) =>
        ChangeAsync(all => all.Remove(key), ct);

    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(_path)) return [];
        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream, cancellationToken: ct).ConfigureAwait(false) ?? [];
    }

    private async Task ChangeAsync(Action<Dictionary<string, string>> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var all = await ReadAsync(ct).ConfigureAwait(false);
            change(all);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(all), ct).ConfigureAwait(false);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}
