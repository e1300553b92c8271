using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using BoxCar.Core;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// One container's file browser: lazy, one listing per directory, no
/// prefetch or cache, and an inline text preview.
/// </summary>
public sealed class ContainerFilesViewModel : ViewModelBase
{
    /// <summary>
    /// Preview size cap in bytes, 256 × 1024 = 262,144, passed to ReadTextAsync so a large file is
    /// never read in full.
    /// </summary>
    const int PreviewByteLimit = 256 * 1024;

    readonly ContainerFiles _files;
    readonly string _containerId;
    readonly CancellationToken _ct;
    string _currentPath = "/";
    bool _isLoading;
    string? _error;
    /// <summary>
    /// Set before the first Navigate, so a later EnsureLoaded call never lists the root a second
    /// time.
    /// </summary>
    bool _loadedOnce;
    /// <summary>Counts navigations, so only the latest one's listing is shown.</summary>
    int _navigation;
    string? _previewPath;
    string _previewText = "";

    public ObservableCollection<ContainerFileRowViewModel> Entries { get; } = [];
    public ReactiveCommand<Unit, Unit> UpCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> ClosePreviewCommand { get; }

    public ContainerFilesViewModel(IDockerBackend backend, string containerId, CancellationToken ct)
    {
        _files = new ContainerFiles(backend);
        _containerId = containerId;
        _ct = ct;
        UpCommand = ReactiveCommand.Create(() =>
        {
            // At the root the command does nothing; CanGoUp exposes the same check for binding.
            if (CurrentPath != "/") Navigate(ContainerFiles.Parent(CurrentPath));
        });
        RefreshCommand = ReactiveCommand.Create(() => Navigate(CurrentPath));
        ClosePreviewCommand = ReactiveCommand.Create(() => { PreviewPath = null; });
    }

    public string CurrentPath
    {
        get => _currentPath;
        private set
        {
            this.RaiseAndSetIfChanged(ref _currentPath, value);
            // CanGoUp is derived from CurrentPath, so it has to be raised here or bound controls
            // keep a stale value.
            this.RaisePropertyChanged(nameof(CanGoUp));
        }
    }

    public bool CanGoUp => CurrentPath != "/";

    public bool IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    public string? Error
    {
        get => _error;
        private set
        {
            this.RaiseAndSetIfChanged(ref _error, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => Error != null;

    /// <summary>Non-null while the inline text preview is open.</summary>
    public string? PreviewPath
    {
        get => _previewPath;
        private set
        {
            this.RaiseAndSetIfChanged(ref _previewPath, value);
            this.RaisePropertyChanged(nameof(IsPreviewOpen));
        }
    }

    public bool IsPreviewOpen => PreviewPath != null;

    public string PreviewText
    {
        get => _previewText;
        private set => this.RaiseAndSetIfChanged(ref _previewText, value);
    }

    /// <summary>Navigate to the container root the first time its Files tab
    /// is activated (so nothing runs when the tab isn't the active one).</summary>
    public void EnsureLoaded()
    {
        if (_loadedOnce) return;
        _loadedOnce = true;
        Navigate("/");
    }

    public void Open(ContainerFileRowViewModel row)
    {
        var path = ContainerFiles.Combine(CurrentPath, row.Name);
        // Directories and symlinks are listed; anything else, including Special entries, goes
        // straight to the preview.
        if (row.IsDirectory || row.IsSymlink) Navigate(path, fallbackToPreview: row.IsSymlink);
        else _ = PreviewAsync(path);
    }

    // A symlink is first tried as a directory; if its listing comes back
    // with an error, it is read as a file instead.
    void Navigate(string path, bool fallbackToPreview = false) => _ = NavigateAsync(path, fallbackToPreview);

    async Task NavigateAsync(string path, bool fallbackToPreview)
    {
        var navigation = ++_navigation;
        IsLoading = true;
        try
        {
            // The listing reports failures through directory.Error rather than throwing; only
            // cancellation escapes as an exception.
            var directory = await _files.ListAsync(_containerId, path, _ct);
            // A newer navigation has started meanwhile: its listing is the one to show.
            if (navigation != _navigation) return;
            // A plain directory with an error still navigates and shows the error; only a symlink
            // falls back to preview.
            if (directory.HasError && fallbackToPreview)
            {
                // Symlink to a file: the listing failed; preview the target.
                await PreviewAsync(path);
                return;
            }
            // Path, error and entries are replaced only after the listing returns, so a failed
            // symlink fallback leaves the current listing in place.
            CurrentPath = path;
            // Navigating away closes any open preview.
            PreviewPath = null;
            Error = directory.Error;
            Entries.Clear();
            foreach (var entry in directory.Entries)
                Entries.Add(new ContainerFileRowViewModel(entry, this));
        }
        catch (OperationCanceledException)
        {
            // Cancelled — nothing to show.
        }
        finally
        {
            // Two navigations can overlap; only the latest clears IsLoading.
            if (navigation == _navigation) IsLoading = false;
        }
    }

    async Task PreviewAsync(string path)
    {
        // Opening the preview before the fetch shows the placeholder at once, and a later
        // navigation that completes sets PreviewPath to null again.
        PreviewPath = path;
        PreviewText = "Loading…";
        try
        {
            // Capped at fetch time. A preview of another file opened meanwhile keeps its own text.
            var text = await _files.ReadTextAsync(_containerId, path, PreviewByteLimit, _ct);
            if (PreviewPath == path) PreviewText = text;
        }
        catch (OperationCanceledException)
        {
        }
    }

}

/// <summary>One entry row ready to bind: formatted size, glyph, and nav.</summary>
public sealed class ContainerFileRowViewModel : ViewModelBase
{
    readonly ContainerFileEntry _entry;

    public ContainerFileRowViewModel(ContainerFileEntry entry, ContainerFilesViewModel owner)
    {
        _entry = entry;
        OpenCommand = ReactiveCommand.Create(() => owner.Open(this));
    }

    public ReactiveCommand<Unit, Unit> OpenCommand { get; }

    public string Name => _entry.Name;
    public bool IsDirectory => _entry.IsDirectory;
    public bool IsSymlink => _entry.Kind == ContainerFileKind.Symlink;
    public string Permissions => _entry.Permissions;
    public string Modified => _entry.Modified;
    /// <summary>
    /// Directories show no size; any other kind, symlinks included, shows SizeBytes.
    /// </summary>
    public string SizeText => IsDirectory ? "" : FormatSize(_entry.SizeBytes);

    public string Glyph => _entry.Kind switch
    {
        ContainerFileKind.Directory => "📁",
        ContainerFileKind.Symlink => "🔗",
        ContainerFileKind.Other => "⚙",
        _ => "📄",
    };

    /// <summary>Name, plus "→ target" for symlinks.</summary>
    public string DisplayName =>
        _entry.LinkTarget is { } target ? $"{Name} → {target}" : Name;

    public string Tooltip => $"{DisplayName}\n{Permissions}   {Modified}";

    static string FormatSize(long bytes)
    {
        // Thresholds are binary, for example 1,536 bytes is shown as "2 KiB" (F0 rounds) and
        // 1,572,864 as "1.5 MiB".
        const double kib = 1024, mib = kib * 1024, gib = mib * 1024;
        return bytes switch
        {
            >= (long)gib => $"{bytes / gib:F1} GiB",
            >= (long)mib => $"{bytes / mib:F1} MiB",
            >= (long)kib => $"{bytes / kib:F0} KiB",
            _ => $"{bytes} B",
        };
    }
}
