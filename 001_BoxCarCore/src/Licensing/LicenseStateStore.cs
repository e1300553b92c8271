using System.Text.Json;

namespace BoxCar.Core.Licensing;

/// <summary>
/// The shared store backing <see cref="LicenseState"/>, one JSON file at <see cref="AppPaths.LicenseFile"/>,
/// loaded once and then authoritative; mutations are persisted through <see cref="Save"/>.
/// </summary>
/// <remarks>
/// No cross-process locking.
/// </remarks>
public sealed class LicenseStateStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path;

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseStateStore"/> class.
    /// </summary>
    /// <param name="path">The backing file; defaults to <see cref="AppPaths.LicenseFile"/>, injectable for tests.</param>
    public LicenseStateStore(string? path = null)
    {
        _path = path ?? AppPaths.LicenseFile;
        Load();
    }

    /// <summary>
    /// The current, authoritative in-memory state.
    /// </summary>
    public LicenseState Current { get; private set; } = new();

    private void Load()
    {
        try
        {
            // With no file, Current stays the default new state, so a first run starts as an
            // unaccepted, non-commercial install.
            if (File.Exists(_path))
            {
                // A file holding the JSON literal null also yields a fresh state rather than null.
                Current = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(_path), Options)
                          ?? new LicenseState();
            }
        }
        catch
        {
            // Malformed state is unreadable; start fresh rather than crash the gate.
            Current = new LicenseState();
        }
    }

    /// <summary>
    /// The exception from the most recent <see cref="Save"/> or <see cref="Update"/> that failed, if any.
    /// </summary>
    /// <remarks>
    /// <c>null</c> after a successful write — distinguishes "nothing to surface" from "a failure already
    /// surfaced" for a UI layer checking it after <see cref="Save"/> or <see cref="Update"/> returns.
    /// </remarks>
    public Exception? LastSaveError { get; private set; }

    /// <summary>
    /// Writes <see cref="Current"/> to disk atomically (temp file + replace), creating the directory if needed.
    /// </summary>
    /// <returns><c>true</c> when the write succeeds; <c>false</c> on any failure
    /// (<see cref="LastSaveError"/> captures it). On failure <see cref="Current"/> keeps the caller's
    /// changes in memory only.</returns>
    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a sibling temp file then moving it over the target means a crash
            // mid-write leaves the old file intact instead of a truncated one.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Options));
            File.Move(tmp, _path, overwrite: true);
            LastSaveError = null;
            return true;
        }
        catch (Exception ex)
        {
            // An unwritable destination (read-only/corrupt directory, permissions) is surfaced
            // instead of thrown, for a caller to decide.
            LastSaveError = ex;
            return false;
        }
    }

    /// <summary>
    /// Applies a mutation and persists it; the normal way for the license flow to change state.
    /// </summary>
    /// <param name="mutate">A delegate applied to <see cref="Current"/> before saving.</param>
    /// <returns>Whether the save succeeded; see <see cref="Save"/>.</returns>
    public bool Update(Action<LicenseState> mutate)
    {
        // The mutation lands in memory before the save; if Save fails, Current and the file
        // disagree until the next successful write.
        mutate(Current);
        return Save();
    }
}
