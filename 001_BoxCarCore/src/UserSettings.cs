using System.Text.Json;
using System.Text.Json.Serialization;

namespace BoxCar.Core;

/// <summary>User-tunable app preferences, persisted as JSON.</summary>
public sealed class UserSettings
{
    /// <summary>Theme name ("Light" / "Dark").</summary>
    public string Theme { get; set; } = "Dark";

    /// <summary>Auto-start the engine when the app launches.</summary>
    public bool StartEngineAtLogin { get; set; } = true;

    /// <summary>
    /// Which engine BoxCar drives: "docker" or "podman".
    /// Empty means Auto; see <see cref="EngineSelection.Effective"/>. A blank value read from disk
    /// is normalized to the effective engine.
    /// </summary>
    public string EngineChoice { get; set; } = "";

    /// <summary>Desired minimum vCPUs for the engine VM (or the host for a native Linux engine). 0 = unset.</summary>
    public int EngineCpus { get; set; }

    /// <summary>Desired minimum memory (MB) for the engine VM (or the host for a native Linux engine). 0 = unset.</summary>
    public int EngineMemoryMb { get; set; }

    /// <summary>Desired minimum disk for the engine VM in GB. 0 = unset.</summary>
    public int EngineDiskGb { get; set; }

    /// <summary>macOS only: manage a BoxCar-bundled engine VM instead of the engine's own machine. On by default.</summary>
    public bool UseBundledMacEngine { get; set; } = true;

    /// <summary>Start the engine lazily, when first needed. Off by default.</summary>
    public bool LazyEngineStart { get; set; }

    /// <summary>Whether BoxCar stops the engine when it quits. Off by default.</summary>
    public bool StopEngineOnQuit { get; set; }

    /// <summary>Whether MCP tools are verified before they are first used. Off by default.</summary>
    public bool McpVerifyTools { get; set; }

    /// <summary>Remembered folders containing git repos, always scanned even if not a container path root.</summary>
    public List<string> ManualRepoPaths { get; set; } = [];

    /// <summary>Where cloned repos go.</summary>
    public string CloneParentDirectory { get; set; } = "";

    /// <summary>Git providers connected for private repos.</summary>
    public List<BoxCar.Core.Git.Providers.ProviderConnection> GitProviders { get; set; } = [];

    /// <summary>CLI agent launched by default when opening a project terminal.</summary>
    public string DefaultAgent { get; set; } = "claude";

    /// <summary>Width of the volume/image detail pane in points.</summary>
    public double DetailPaneWidth { get; set; } = 440;
}

/// <summary>Loads, exposes, and persists <see cref="UserSettings"/>.</summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly Lock _gate = new();
    private readonly string _path;
    private UserSettings _current = new();
    private (DateTime LastWriteTimeUtc, long Length) _stamp;
    private Exception? _lastSaveError;
    private string? _normalizedChoice;

    /// <summary>
    /// Hands out the live instance, not a copy; edits made through it persist only when Save or
    /// Update runs, and a Reload that finds a changed file replaces it.
    /// </summary>
    public UserSettings Current { get { lock (_gate) { return _current; } } }
    public string FilePath => _path;

    /// <summary>True when no settings file existed at construction.</summary>
    public bool IsNew { get; }

    public SettingsStore(string? path = null)
    {
        _path = path ?? AppPaths.SettingsFile;
        IsNew = !File.Exists(_path);
        // Taken only to meet TryLoad's rule that it runs under _gate. Any unreadable file, or
        // none, leaves defaults in place.
        lock (_gate) TryLoad(resetOnFailure: true);
    }

    /// <summary>Reload from disk if the file changed since our last touch.</summary>
    public UserSettings Reload()
    {
        lock (_gate)
        {
            var stamp = Stamp();
            // The stamp is write time plus length, so a change that keeps both the same is not
            // noticed. A file that vanished stamps as default and no longer matches, but TryLoad
            // then keeps the current values.
            if (stamp != _stamp) TryLoad(resetOnFailure: false);
            return _current;
        }
    }

    /// <summary>Last save failure, or null. Surfaced so a read-only store can't silently lose edits.</summary>
    public Exception? LastSaveError { get { lock (_gate) return _lastSaveError; } }

    public bool Save()
    {
        lock (_gate)
        {
            try
            {
                // Write through a temp file + move so a crash mid-write never leaves a half-written file.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var tmp = _path + ".tmp";
                // A choice only normalized at load is written back blank, so Auto stays Auto.
                var json = JsonSerializer.SerializeToNode(_current, Options)!;
                if (_current.EngineChoice == _normalizedChoice) json[nameof(UserSettings.EngineChoice)] = "";
                File.WriteAllText(tmp, json.ToJsonString(Options));
                // The move replaces the target in one step, and a leftover .tmp from a crash is
                // simply overwritten by the next save.
                File.Move(tmp, _path, overwrite: true);
                // Records our own write so the next Reload does not read it back as an outside
                // change.
                _stamp = Stamp();
                _lastSaveError = null;
                return true;
            }
            catch (Exception ex) { _lastSaveError = ex; return false; }
        }
    }

    /// <summary>Atomic mutate + persist under one lock acquisition (no reload-apply-save window).</summary>
    public bool Update(Action<UserSettings> mutate)
    {
        lock (_gate)
        {
            // If mutate throws, the change it made so far stays in memory unsaved, and the
            // exception reaches the caller rather than LastSaveError.
            mutate(_current);
            return Save();
        }
    }

    // Must be called under _gate.
    private void TryLoad(bool resetOnFailure)
    {
        try
        {
            if (File.Exists(_path))
            {
                // A literal JSON null yields a fresh default only at construction; on a later
                // reload the values already held are kept.
                _current = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(_path), Options)
                           ?? (resetOnFailure ? new UserSettings() : _current);
                // Normalize a blank engine choice to the one in effect, without writing it back.
                if (_current.EngineChoice.Length == 0) _current.EngineChoice = _normalizedChoice = EngineSelection.Effective(_current);
            }
        }
        catch
        {
            // On a reload, a parse failure keeps the last good values so a half-edited file does
            // not wipe the settings in memory.
            if (resetOnFailure) _current = new UserSettings();
        }
        // Stamped even after a failed load, so the same bad file is not parsed again on every
        // Reload.
        _stamp = Stamp();
    }

    private (DateTime LastWriteTimeUtc, long Length) Stamp()
    {
        try
        {
            var f = new FileInfo(_path);
            // Missing or unreadable files both stamp as default, so they compare equal to each
            // other.
            return f.Exists ? (f.LastWriteTimeUtc, f.Length) : default;
        }
        catch { return default; }
    }
}
