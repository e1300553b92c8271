/*
 * Drives a Clone Repository dialog: the user picks a source (a pasted URL, or the repository list
 * of a connected provider), picks a destination folder, and CloneAsync runs the clone inline with
 * progress. Then it can connect the new folder through an optional callback. Provider tiles are
 * rebuilt from the GitProviderService connections, and RebuildSources mirrors the connected tiles
 * into the source picker. In provider mode, SelectSource starts LoadRepositoriesAsync, which fills
 * _allRepos; ApplyFilter projects that list into Repositories by owner and search text. Phase
 * gates every edit. A sign-in sheet is created by BeginConnect and cleared by OnConnected or
 * OnAuthDismissed; OnConnected reselects the provider, and the next listing consumes
 * _retryAfterConnect. RaiseDerived re-notifies the computed destination and validity properties
 * after any input changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BoxCar.Core;
using BoxCar.Core.Git;
using BoxCar.Core.Git.Providers;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// Phases of the Clone Repository window. The window keeps the dialog
/// visible through all of them: progress is inline, never a swap to a
/// separate busy window.
/// </summary>
public enum ClonePhase { Idle, Cloning, Done, Error }

/// <summary>The Clone Repository window: a source picker across the whole window (URL plus every provider the user connects, with browse lists for the connected ones), overwrite-safe folder handling, and inline clone progress.</summary>
public sealed class CloneRepoViewModel : ViewModelBase
{
    /// <summary>
    /// Sentinel source id for URL mode; any other _sourceId value is a provider id, and the window
    /// starts in URL mode.
    /// </summary>
    public const string UrlSourceId = "url";

    private readonly SettingsStore _settings;
    private readonly GitProviderService _providers;
    /// <summary>
    /// Optional post-clone step that receives the cloned path; when it is null, cloning ends
    /// without it and DoneText omits the connected wording, and when it returns false the clone is
    /// reported as a failure.
    /// </summary>
    private readonly Func<string, Task<bool>>? _connectRepo;
    private readonly Action<string> _openBrowser;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Exists only while CloneAsync runs: created just before the clone and disposed and nulled in
    /// its finally, which is why Cancel tolerates a disposed or null source.
    /// </summary>
    private CancellationTokenSource? _cloneCts;
    /// <summary>
    /// Each repository load cancels the previous one through this source, so results for an earlier
    /// provider cannot land after the user switches.
    /// </summary>
    private CancellationTokenSource? _reposCts;
    /// <summary>
    /// True only while the user has typed a non-blank folder name; changing source or repository
    /// resets it so FolderName follows the derived name again.
    /// </summary>
    private bool _folderNameEdited;
    /// <summary>
    /// Set by FixWithProvider from the failed URL, consumed by the next successful repository
    /// listing, and cleared when the sign-in sheet is dismissed.
    /// </summary>
    private RemoteUrl? _retryAfterConnect;
    private string _sourceId = UrlSourceId;

    public CloneRepoViewModel(
        SettingsStore settings,
        GitProviderService providers,
        Func<string, Task<bool>>? connectRepo = null,
        Action<string>? openBrowser = null,
        TimeProvider? clock = null)
    {
        _settings = settings;
        _providers = providers;
        _connectRepo = connectRepo;
        _openBrowser = openBrowser ?? LicensingResources.OpenExternal;
        _clock = clock ?? TimeProvider.System;
        // Computed from saved settings at construction; CloneAsync writes the chosen parent back
        // after a successful clone.
        _parentDirectory = DefaultParentDirectory(settings.Current);

        // One tile per catalog provider whether or not it is connected; RefreshProviders then
        // marks the connected ones without validating them, which CheckConnectionsAsync does
        // later.
        foreach (var provider in GitProviderCatalog.All)
            Providers.Add(new ProviderTileViewModel(provider));
        RefreshProviders();
    }

    // MARK: - Source picker

    public ObservableCollection<ProviderTileViewModel> Providers { get; } = new();
    public ObservableCollection<SourceOptionViewModel> Sources { get; } = new();

    public string ProvidersHint
    {
        get
        {
            var connected = Providers.Count(p => p.IsConnected);
            // For example, two connected tiles give "2 connected · click another to add it".
            return connected == 0 ? "Connect one to browse private repositories" : $"{connected} connected · click another to add it";
        }
    }

    public void RefreshProviders()
    {
        // Tiles are matched to stored connections by provider id, ignoring case; if several
        // connections share an id, the first one wins.
        var connections = _providers.Connections;
        foreach (var tile in Providers)
        {
            var connection = connections.FirstOrDefault(c => string.Equals(c.ProviderId, tile.Id, StringComparison.OrdinalIgnoreCase));
            // Any stored connection counts as connected here; only CheckConnectionsAsync can mark
            // a stored account as not connected.
            tile.Apply(connection, connection is not null);
        }
        RebuildSources();
        RaisePropertyChanged(nameof(ProvidersHint));
    }

    /// <summary>Validates stored accounts against their providers, off the UI thread. An account whose check fails is shown as not connected; one that wasn't checked keeps its state.</summary>
    public async Task CheckConnectionsAsync()
    {
        // Snapshot taken before the background checks so the loop does not see connections added
        // while it runs.
        var connections = _providers.Connections;
        var results = await Task.Run(async () =>
        {
            // Keyed by the Checked fingerprint rather than provider id, so a verdict applies only
            // to the exact stored token it tested.
            var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var connection in connections)
            {
                // Any exception from the liveness check counts as a dead connection, so one
                // failing provider does not stop the others being checked.
                try { map[Checked(connection)] = await _providers.IsAliveAsync(connection); }
                catch { map[Checked(connection)] = false; }
            }
            return map;
        });

        // Connections are read again after the await because onboarding may have added or replaced
        // one meanwhile; such a connection has no entry in results, TryGetValue fails, and it
        // stays connected.
        var latest = _providers.Connections;
        foreach (var tile in Providers)
        {
            var connection = latest.FirstOrDefault(c => string.Equals(c.ProviderId, tile.Id, StringComparison.OrdinalIgnoreCase));
            // Connected means a stored connection exists and it was either not checked or checked
            // alive; for example, an account replaced during the check has a new fingerprint and
            // keeps connected state.
            tile.Apply(connection, connection is not null && (!results.TryGetValue(Checked(connection), out var alive) || alive));
        }
        RebuildSources();
        RaisePropertyChanged(nameof(ProvidersHint));
    }

    /// <summary>Matches a stored connection to its credential verdict: a provider onboarded a second time gets a new token, so the verdict must not carry over.</summary>
    private static string Checked(ProviderConnection connection) => $"{connection.SecretKey}|{connection.ConnectedUtc.Ticks}";

    /// <summary>Single click on a tile: select a connected provider's repositories, or connect one that isn't (or reconnect a rejected one).</summary>
    public void ProviderClicked(ProviderTileViewModel tile)
    {
        // A connected tile switches the source; any other tile opens the sign-in sheet, passing
        // the tile's stored connection, if any, as the previous one.
        if (tile.IsConnected)
        {
            SelectSource(tile.Id);
            return;
        }
        BeginConnect(tile.Provider, tile.Connection);
    }

    /// <summary>
    /// Sources always holds the URL entry first, so a count of one means no provider is connected.
    /// </summary>
    public string SourceHint => Sources.Count == 1 ? "connect a provider to add it here" : "";

    private void RebuildSources()
    {
        // Rebuilt from scratch each time, URL first and then the connected tiles in catalog order,
        // with the check mark taken from _sourceId.
        Sources.Clear();
        Sources.Add(new SourceOptionViewModel(UrlSourceId, "URL", null) { IsChecked = _sourceId == UrlSourceId });
        foreach (var tile in Providers.Where(p => p.IsConnected))
            Sources.Add(new SourceOptionViewModel(tile.Id, tile.Name, tile.Glyph) { IsChecked = _sourceId == tile.Id });

        // A connection can disappear underneath the selection (onboarding rollback).
        if (Sources.All(s => !s.IsChecked))
            SelectSource(UrlSourceId);

        // Raised after the possible fallback so the hint reflects the final list.
        RaisePropertyChanged(nameof(SourceHint));
    }

    public string SourceId => _sourceId;
    public bool IsUrlMode => _sourceId == UrlSourceId;
    public bool IsProviderMode => !IsUrlMode;

    /// <summary>
    /// Null in URL mode, and also when the id is not found in the catalog.
    /// </summary>
    public GitProvider? SourceProvider => IsUrlMode ? null : GitProviderCatalog.Find(_sourceId);
    public ProviderConnection? SourceConnection => SourceProvider is { } provider ? _providers.ConnectionFor(provider) : null;

    public void SelectSource(string id)
    {
        // The source cannot change mid-clone; the request and token already depend on it.
        if (Phase == ClonePhase.Cloning) return;
        // Normalizes the id: an unknown or disconnected provider id falls back to URL mode, so
        // _sourceId only ever names URL or a connected tile.
        if (id != UrlSourceId && Providers.FirstOrDefault(p => p.Id == id) is not { IsConnected: true })
            id = UrlSourceId; // a pending provider connects first, via ProviderClicked

        _sourceId = id;
        foreach (var source in Sources) source.IsChecked = source.Id == id;
        foreach (var provider in Providers) provider.IsSelected = provider.Id == id;

        // Search and owner are written to their fields, not through their setters, so no
        // ApplyFilter runs per field; the notifications are raised explicitly below and the list
        // is refreshed once at the end.
        _folderNameEdited = false;
        _searchText = "";
        _selectedOwner = AllOwners;
        SelectedRepository = null;
        // Switching source clears a shown error but leaves Done alone.
        if (Phase == ClonePhase.Error) Phase = ClonePhase.Idle;

        RaisePropertyChanged(nameof(SourceId));
        RaisePropertyChanged(nameof(IsUrlMode));
        RaisePropertyChanged(nameof(IsProviderMode));
        RaisePropertyChanged(nameof(SearchText));
        RaisePropertyChanged(nameof(SelectedOwner));
        RaisePropertyChanged(nameof(SearchPlaceholder));
        RaisePropertyChanged(nameof(ProviderNote));
        RaiseDerived();

        // Provider mode loads asynchronously and is not awaited; URL mode empties the list
        // synchronously so no rows from the previous provider remain.
        if (IsProviderMode)
            _ = LoadRepositoriesAsync();
        else
        {
            _allRepos = Array.Empty<RemoteRepository>();
            ApplyFilter();
        }
    }

    // MARK: - URL mode

    private string _url = "";
    public string Url
    {
        get => _url;
        set
        {
            // The notifications below are raised even when the value is unchanged.
            this.RaiseAndSetIfChanged(ref _url, value);
            // Editing the URL clears a shown error so the Try again state does not stick to a new
            // address.
            if (Phase == ClonePhase.Error) Phase = ClonePhase.Idle;
            RaisePropertyChanged(nameof(DetectText));
            RaisePropertyChanged(nameof(DetectIsOk));
            RaisePropertyChanged(nameof(DetectIsBad));
            RaisePropertyChanged(nameof(HasDetect));
            RaiseDerived();
        }
    }

    /// <summary>
    /// Re-parsed on every read; null when RemoteUrl.Parse rejects the text.
    /// </summary>
    public RemoteUrl? ParsedUrl => RemoteUrl.Parse(Url);

    public string DetectText
    {
        get
        {
            // Three outcomes: blank gives no text; text that does not parse but still passes
            // LooksLikeUrl gives no text, leaving HasDetect false; anything else unparsed gives
            // the error line.
            if (Url.Trim().Length == 0) return "";
            var parsed = ParsedUrl;
            if (parsed is null)
                return GitClone.LooksLikeUrl(Url) ? "" : "Not a git URL — expected https://host/owner/repo or git@host:owner/repo";

            var note = $"✓ {parsed.Host} · {parsed.FullName} · {(parsed.IsSsh ? "ssh" : "https")}";
            // The token note appears only for an HTTPS URL whose host has a stored connection,
            // whose provider is in the catalog, and whose tile is currently connected.
            if (!parsed.IsSsh && _providers.ConnectionForHost(parsed.Host) is { } connection
                && GitProviderCatalog.Find(connection.ProviderId) is { } provider
                && Providers.FirstOrDefault(t => t.Id == provider.Id) is { IsConnected: true })
                note += $" · will use your {provider.Name} token";
            return note;
        }
    }

    /// <summary>
    /// True exactly when DetectText shows the error line.
    /// </summary>
    public bool DetectIsBad => Url.Trim().Length > 0 && ParsedUrl is null && !GitClone.LooksLikeUrl(Url);
    public bool DetectIsOk => ParsedUrl is not null;
    public bool HasDetect => DetectText.Length > 0;

    // MARK: - Provider listing

    private IReadOnlyList<RemoteRepository> _allRepos = Array.Empty<RemoteRepository>();
    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // Every keystroke refilters the already-loaded list; no new request is made.
        set { this.RaiseAndSetIfChanged(ref _searchText, value); ApplyFilter(); }
    }

    public string SearchPlaceholder => SourceProvider is { } p ? $"Search {p.Name} repositories…" : "Search repositories…";

    public const string AllOwners = "All owners";
    public ObservableCollection<string> Owners { get; } = new() { AllOwners };
    private string _selectedOwner = AllOwners;
    public string SelectedOwner
    {
        get => _selectedOwner;
        set
        {
            // Null from a binding becomes All owners. The _rebuilding guard ignores writes that a
            // bound control makes while ApplyFilter is editing Owners.
            var owner = value ?? AllOwners;
            if (_rebuilding || owner == _selectedOwner) return;
            this.RaiseAndSetIfChanged(ref _selectedOwner, owner);
            ApplyFilter();
        }
    }

    public ObservableCollection<RemoteRepoRowViewModel> Repositories { get; } = new();

    private RemoteRepoRowViewModel? _selectedRepository;
    public RemoteRepoRowViewModel? SelectedRepository
    {
        get => _selectedRepository;
        set
        {
            // Ignored while cloning, and while ApplyFilter clears and refills Repositories, during
            // which a bound list may push null back.
            if (Phase == ClonePhase.Cloning || _rebuilding) return;
            // Row highlight is kept in step by reference, so only the exact row object passed in
            // is marked.
            foreach (var row in Repositories) row.IsSelected = ReferenceEquals(row, value);
            this.RaiseAndSetIfChanged(ref _selectedRepository, value);
            // Picking another repository drops a typed folder name so the folder follows the new
            // repository name.
            _folderNameEdited = false;
            RaiseDerived();
        }
    }

    private bool _isLoadingRepos;
    public bool IsLoadingRepos { get => _isLoadingRepos; private set => this.RaiseAndSetIfChanged(ref _isLoadingRepos, value); }

    private string _repoStatusText = "";
    public string RepoStatusText
    {
        get => _repoStatusText;
        private set { this.RaiseAndSetIfChanged(ref _repoStatusText, value); RaisePropertyChanged(nameof(HasRepoStatus)); }
    }
    public bool HasRepoStatus => RepoStatusText.Length > 0;

    public string ProviderNote => SourceProvider is { } p && SourceConnection is { } c
        ? $"Showing repositories @{c.Username} can read on {c.Host}. Cloned over HTTPS with your {p.Name} token, kept in the {_providers.SecretStoreDescription}."
        : "";

    private async Task LoadRepositoriesAsync()
    {
        // Cancels any load still running for an earlier selection before starting this one.
        _reposCts?.Cancel();
        // The local cts is what every later check tests, so a load superseded by a newer one sees
        // its own token cancelled and exits without touching state.
        var cts = _reposCts = new CancellationTokenSource();
        var connection = SourceConnection;
        // With no connection for the source, nothing is loaded and the list and status are left as
        // they are.
        if (connection is null) return;

        IsLoadingRepos = true;
        RepoStatusText = "Loading repositories…";
        // The old list is cleared at once so rows from another provider are not shown while
        // loading.
        _allRepos = Array.Empty<RemoteRepository>();
        ApplyFilter();

        try
        {
            IReadOnlyList<RemoteRepository> repos;
            try
            {
                // The token is also checked after the await because a superseded load can finish
                // without throwing.
                repos = await Task.Run(() => _providers.ListRepositoriesAsync(connection, cts.Token), cts.Token);
                if (cts.IsCancellationRequested) return;

                _allRepos = repos;
                RepoStatusText = "";
                ApplyFilter();

                // After "Connect and retry": select the repository the pasted URL pointed at.
                if (_retryAfterConnect is { } remote)
                {
                    // Cleared before selecting so the retry selection happens at most once.
                    _retryAfterConnect = null;
                    // A row matches on repository name and on owner. The owner matches either
                    // exactly or when the pasted owner ends with "/" and the row's owner; an exact
                    // owner wins. If nothing matches, the selection is cleared.
                    SelectedRepository = Repositories.Where(r =>
                        string.Equals(r.Repo.Name, remote.Repo, StringComparison.OrdinalIgnoreCase) &&
                        (string.Equals(r.Repo.Owner, remote.Owner, StringComparison.OrdinalIgnoreCase) ||
                         remote.Owner.EndsWith("/" + r.Repo.Owner, StringComparison.OrdinalIgnoreCase)))
                        .OrderByDescending(r => string.Equals(r.Repo.Owner, remote.Owner, StringComparison.OrdinalIgnoreCase))
                        .FirstOrDefault();
                }
            }
            catch (OperationCanceledException) { return; }
            catch (ProviderAuthException ex)
            {
                // The stored token never reached, or was rejected by, the provider: flag the account for reconnection.
                if (cts.IsCancellationRequested) return;
                // The error text is shown, then the accounts are revalidated; if this tile becomes
                // not connected, RebuildSources finds no checked source and falls back to URL
                // mode.
                RepoStatusText = ex.Message;
                await CheckConnectionsAsync();
                return;
            }
            catch (Exception ex)
            {
                // A load cancelled before or during failure reports nothing, leaving the status to
                // the newer load.
                if (cts.IsCancellationRequested) return;
                RepoStatusText = "Couldn't list repositories: " + ex.Message;
                return;
            }
        }
        finally
        {
            // Only a load that was not superseded clears the loading flag; a superseded one leaves
            // it to the newer load.
            if (!cts.IsCancellationRequested) IsLoadingRepos = false;
        }
    }

    /// <summary>
    /// Re-entrancy flag for ApplyFilter, also read by the SelectedOwner and SelectedRepository
    /// setters to ignore binding echoes.
    /// </summary>
    private bool _rebuilding;

    private void ApplyFilter()
    {
        // A nested call from a binding during the rebuild returns immediately.
        if (_rebuilding) return;
        _rebuilding = true;
        var q = _searchText.Trim();

        List<RemoteRepoRowViewModel> filtered;
        try
        {
            // Owners keeps All owners at index 0 (hence Skip(1)); stale owners are removed, and
            // new ones are appended in first-seen order while existing entries keep their place.
            var owners = _allRepos.Select(r => r.Owner).Distinct(StringComparer.Ordinal).ToList();
            foreach (var stale in Owners.Skip(1).Where(o => !owners.Contains(o)).ToList()) Owners.Remove(stale);
            foreach (var owner in owners) if (!Owners.Contains(owner)) Owners.Add(owner);
            // The field is reset directly, bypassing the setter; the notification is raised after
            // the flag is cleared.
            if (!Owners.Contains(_selectedOwner)) _selectedOwner = AllOwners;

            // One timestamp is shared by every row so their relative ages are consistent.
            var now = _clock.GetUtcNow();
            filtered = _allRepos
                .Where(r => _selectedOwner == AllOwners || r.Owner == _selectedOwner)
                .Where(r => q.Length == 0 || (r.FullName + " " + r.Description).Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(r => new RemoteRepoRowViewModel(r, now))
                .ToList();

            // The selection survives a refilter when an equal repository (compared with ==) is
            // still in the filtered rows; otherwise it becomes null.
            var keep = _selectedRepository?.Repo;
            Repositories.Clear();
            foreach (var row in filtered) Repositories.Add(row);
            // Written to the field, not through the setter, so a refilter never resets a typed
            // folder name.
            _selectedRepository = filtered.FirstOrDefault(r => r.Repo == keep);
            if (_selectedRepository is not null) _selectedRepository.IsSelected = true;
        }
        finally
        {
            _rebuilding = false;
        }

        // Raised only after _rebuilding is cleared so the setters the bindings call back are not
        // ignored.
        RaisePropertyChanged(nameof(SelectedOwner));
        RaisePropertyChanged(nameof(SelectedRepository));
        // The status is only rewritten when repositories are loaded, so loading or error text
        // survives an empty list; for example search "foo" with owner "acme" gives "No
        // repositories match “foo” in acme.".
        if (_allRepos.Count > 0)
            RepoStatusText = filtered.Count == 0
                ? $"No repositories match “{q}”{(_selectedOwner == AllOwners ? "" : " in " + _selectedOwner)}."
                : "";
        RaiseDerived();
    }

    // MARK: - Destination

    private string _folderName = "";
    public string FolderName
    {
        // The typed name is used only while it counts as edited; otherwise the name is derived
        // live from the URL or the selected row.
        get => _folderNameEdited ? _folderName : DerivedFolderName();
        set
        {
            _folderName = value ?? "";
            // Clearing the box or leaving only spaces reverts to the derived name.
            _folderNameEdited = _folderName.Trim().Length > 0;
            RaisePropertyChanged(nameof(FolderName));
            RaiseDerived();
        }
    }

    /// <summary>
    /// URL mode prefers the parsed repository name, then GitClone.DeriveFolderName for text that
    /// still looks like a URL, else empty; provider mode uses the selected repository's name.
    /// </summary>
    private string DerivedFolderName() => IsUrlMode
        ? ParsedUrl?.Repo ?? (GitClone.LooksLikeUrl(Url) ? GitClone.DeriveFolderName(Url) ?? "" : "")
        : SelectedRepository?.Repo.Name ?? "";

    private string _parentDirectory;
    public string ParentDirectory
    {
        get => _parentDirectory;
        set { this.RaiseAndSetIfChanged(ref _parentDirectory, value ?? ""); RaiseDerived(); }
    }

    private string CloneUrl => IsUrlMode ? Url.Trim() : SelectedRepository?.Repo.CloneUrl ?? "";

    /// <summary>
    /// Built fresh on every read from the current URL or row, parent directory and folder name.
    /// </summary>
    private CloneRequest Request => new(CloneUrl, ParentDirectory, FolderName);

    /// <summary>Target folder, split for inline display: "/Users/you/repos/" is muted, the folder name itself is bright.</summary>
    public string TargetPathPrefix => Path.TrimEndingDirectorySeparator(ParentDirectory.Trim()) + Path.DirectorySeparatorChar;
    /// <summary>
    /// Placeholder shown until a folder name exists.
    /// </summary>
    public string TargetFolderDisplay => FolderName.Trim().Length > 0 ? FolderName.Trim() : "…";
    public string TargetPath => Request.TargetPath;

    public string PathWarning
    {
        get
        {
            var name = FolderName.Trim();
            // Warnings are suppressed while cloning and once done, because the target is then the
            // clone's own folder.
            if (name.Length == 0 || ParentDirectory.Trim().Length == 0 || Phase is ClonePhase.Cloning or ClonePhase.Done) return "";
            var target = TargetPath;
            if (File.Exists(target))
                return "A file named " + name + " already exists here — choose another name.";
            // An existing but empty directory is accepted; only a non-empty one or a file of the
            // same name blocks the clone.
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
                return "A folder named " + name + " already exists here — choose another name.";
            return "";
        }
    }
    public bool HasPathWarning => PathWarning.Length > 0;

    // MARK: - Clone lifecycle

    private ClonePhase _phase;
    public ClonePhase Phase
    {
        get => _phase;
        private set
        {
            // Every property that depends on the phase is re-announced here, including the derived
            // destination values.
            this.RaiseAndSetIfChanged(ref _phase, value);
            RaisePropertyChanged(nameof(IsBusy));
            RaisePropertyChanged(nameof(CanEdit));
            RaisePropertyChanged(nameof(IsDone));
            RaisePropertyChanged(nameof(HasError));
            RaisePropertyChanged(nameof(ShowProgress));
            RaisePropertyChanged(nameof(ShowPrimary));
            RaisePropertyChanged(nameof(PrimaryText));
            RaisePropertyChanged(nameof(CancelText));
            RaiseDerived();
        }
    }

    public bool IsBusy => Phase == ClonePhase.Cloning;
    /// <summary>
    /// Editing stays blocked after Done as well as while cloning.
    /// </summary>
    public bool CanEdit => !IsBusy && Phase != ClonePhase.Done;
    public bool IsDone => Phase == ClonePhase.Done;
    public bool HasError => Phase == ClonePhase.Error;
    public bool ShowProgress => Phase == ClonePhase.Cloning;
    public bool ShowPrimary => Phase != ClonePhase.Done;
    public string PrimaryText => Phase switch
    {
        ClonePhase.Cloning => "Cloning…",
        ClonePhase.Error => "Try again",
        _ => "Clone",
    };
    public string CancelText => Phase == ClonePhase.Done ? "Close" : "Cancel";

    /// <summary>
    /// Requires a folder name, no path warning, a URL that looks cloneable or a chosen row, and no
    /// error from GitClone.Validate; PathWarning checks the disk on every evaluation.
    /// </summary>
    public bool IsValid => FolderName.Trim().Length > 0 && !HasPathWarning &&
                           (IsUrlMode ? GitClone.LooksLikeUrl(Url) : SelectedRepository is not null) &&
                           GitClone.Validate(Request) is null;

    public bool CanClone => !IsBusy && Phase != ClonePhase.Done && IsValid;

    public string FooterHint
    {
        get
        {
            // Hints appear only in the Idle phase; an invalid path gets no hint here because
            // PathWarning explains it.
            if (IsValid || Phase != ClonePhase.Idle) return "";
            if (IsUrlMode) return Url.Trim().Length == 0 ? "paste a URL to continue" : "";
            return SelectedRepository is null ? "pick a repository" : "";
        }
    }

    private string _errorTitle = "";
    public string ErrorTitle { get => _errorTitle; private set => this.RaiseAndSetIfChanged(ref _errorTitle, value); }

    private string _errorDetail = "";
    public string ErrorDetail { get => _errorDetail; private set => this.RaiseAndSetIfChanged(ref _errorDetail, value); }

    private GitProvider? _fixProvider;
    public GitProvider? FixProvider { get => _fixProvider; private set { this.RaiseAndSetIfChanged(ref _fixProvider, value); RaisePropertyChanged(nameof(CanFixWithProvider)); RaisePropertyChanged(nameof(FixButtonText)); } }
    public bool CanFixWithProvider => FixProvider is not null;
    /// <summary>
    /// For example, a provider named Host gives "Connect Host and retry".
    /// </summary>
    public string FixButtonText => FixProvider is { } p ? "Connect " + p.Name + " and retry" : "";

    private double _progressPercent;
    public double ProgressPercent { get => _progressPercent; private set { this.RaiseAndSetIfChanged(ref _progressPercent, value); RaisePropertyChanged(nameof(ProgressPercentText)); } }
    /// <summary>
    /// Math.Round uses banker's rounding by default, so 42.5 shows as "42%"; nothing is shown while
    /// indeterminate.
    /// </summary>
    public string ProgressPercentText => IsProgressIndeterminate ? "" : $"{Math.Round(ProgressPercent)}%";

    private string _progressStep = "";
    public string ProgressStep { get => _progressStep; private set => this.RaiseAndSetIfChanged(ref _progressStep, value); }

    private bool _isProgressIndeterminate = true;
    public bool IsProgressIndeterminate { get => _isProgressIndeterminate; private set { this.RaiseAndSetIfChanged(ref _isProgressIndeterminate, value); RaisePropertyChanged(nameof(ProgressPercentText)); } }

    private string _clonedPath = "";
    public string ClonedPath { get => _clonedPath; private set { this.RaiseAndSetIfChanged(ref _clonedPath, value); RaisePropertyChanged(nameof(DoneText)); } }
    public string DoneText => _connectRepo is null ? "Cloned " + FolderName.Trim() + "." : "Cloned " + FolderName.Trim() + " and connected it to BoxCar.";

    public async Task<bool> CloneAsync()
    {
        // Rechecks the same conditions the button uses so a stale or repeated invocation does
        // nothing.
        if (!CanClone) return false;
        var request = Request;

        // Cloning starts before the token is read, so a second click meanwhile finds CanClone false.
        Phase = ClonePhase.Cloning;
        // Progress and any previous fix offer are reset before each attempt, including a retry
        // from Error.
        FixProvider = null;
        ProgressPercent = 0;
        IsProgressIndeterminate = true;
        ProgressStep = "Counting objects";

        // Private repos need a real token: a bearer header for the connected provider.
        var connection = IsUrlMode
            ? ParsedUrl is { IsSsh: false } parsed ? _providers.ConnectionForHost(parsed.Host) : null
            : SourceConnection;
        // A header is attached only when the service returns one; SSH URLs and hosts without a
        // connection clone without it.
        if (connection is not null &&
            await _providers.CloneAuthorizationAsync(connection) is { } header)
            request = request with { AuthorizationHeader = header };

        _cloneCts = new CancellationTokenSource();
        try
        {
            // Progress<T> posts each callback to the synchronization context captured here, so
            // these property updates run where the view model was called; lines the parser does
            // not recognize are ignored.
            var progress = new Progress<string>(line =>
            {
                var parsed = CloneProgressParser.Parse(line);
                if (parsed is null) return;
                ProgressStep = parsed.Step;
                if (parsed.Percent is { } percent)
                {
                    IsProgressIndeterminate = false;
                    // Math.Max keeps the bar from moving backwards across git's phases; for
                    // example, 100 from one phase stays at 100 when a later phase reports 10.
                    ProgressPercent = Math.Max(ProgressPercent, percent);
                }
            });
            var result = await GitClone.RunAsync(request, progress, _cloneCts.Token);
            if (!result.Success) { Fail(result.Error ?? "Clone failed."); return false; }

            ProgressStep = "Connecting to BoxCar";
            IsProgressIndeterminate = false;
            // The last part of the bar is reserved for the connect step.
            ProgressPercent = 96;
            // The parent folder is remembered as soon as the clone itself succeeds, even if
            // connecting afterwards fails.
            _settings.Update(s => s.CloneParentDirectory = ParentDirectory.Trim());
            if (_connectRepo is not null && !await _connectRepo(result.Path))
            {
                // The folder exists on disk at this point, so the message names it.
                Fail("Cloned into " + result.Path + ", but BoxCar couldn't connect it as a repository.");
                return false;
            }
            ProgressPercent = 100;
            ClonedPath = result.Path;
            Phase = ClonePhase.Done;
            return true;
        }
        finally
        {
            // Disposed and nulled on every exit so Cancel never sees a source from a finished
            // clone.
            _cloneCts.Dispose();
            _cloneCts = null;
        }
    }

    internal void Fail(string error)
    {
        // Access analysis applies only to a parsed URL in URL mode; provider mode always gets the
        // generic failure.
        var parsed = IsUrlMode ? ParsedUrl : null;
        var provider = parsed is { IsSsh: false } ? GitProviderCatalog.ForDefaultHost(parsed.Host) : null;
        var connectedTile = provider is null ? null : Providers.FirstOrDefault(t => t.Id == provider.Id && t.IsConnected);

        // This exact message from the clone means the user cancelled, so the window returns to
        // Idle with no error shown.
        if (error == "Clone cancelled.") { Phase = ClonePhase.Idle; return; }
        if (GitClone.LooksLikeAccessProblem(error) && parsed is not null)
        {
            ErrorTitle = "Repository not found, or you don’t have access";
            ErrorDetail = $"{parsed.Host} refused {parsed.FullName}. Git reports a private repository you can’t reach as not found, and no credential helper answered. ({error})";
            // A Connect and retry button is offered only for an HTTPS host that maps to a catalog
            // provider whose tile is not already connected.
            FixProvider = provider is not null && connectedTile is null ? provider : null;
        }
        else
        {
            ErrorTitle = "Clone failed";
            ErrorDetail = error;
            FixProvider = null;
        }
        Phase = ClonePhase.Error;
    }

    /// <summary>Cancel while cloning kills the process and stays; otherwise Close, dismissing the sign-in sheet first if one is open. Returns false while a clone is running.</summary>
    public bool Cancel()
    {
        if (Phase == ClonePhase.Cloning)
        {
            // CloneAsync's finally may dispose the source between the phase check and this call,
            // hence the ignored exception.
            try { _cloneCts?.Cancel(); }
            catch (ObjectDisposedException) { }
            // False keeps the window open; the clone ends and its result reaches Fail, which
            // treats the cancel message as a return to Idle.
            return false;
        }
        // Closing also stops any repository load and sign-in still in progress.
        _reposCts?.Cancel();
        Auth?.Cancel();
        return true;
    }

    // MARK: - In-window provider onboarding

    private AuthSheetViewModel? _auth;
    public AuthSheetViewModel? Auth { get => _auth; private set { this.RaiseAndSetIfChanged(ref _auth, value); RaisePropertyChanged(nameof(HasAuth)); } }
    public bool HasAuth => Auth is not null;

    public void FixWithProvider()
    {
        if (_fixProvider is not { } provider) return;
        // Captured before the sheet opens; after connecting, the repository listing selects the
        // row this URL names.
        _retryAfterConnect = ParsedUrl; // a URL names its repository; retry selects it
        BeginConnect(provider, Providers.First(t => t.Id == provider.Id).Connection);
    }

    private void BeginConnect(GitProvider provider, ProviderConnection? previous)
    {
        // No sign-in can start mid-clone.
        if (Phase == ClonePhase.Cloning) return;
        // The sheet calls back OnConnected on success or OnAuthDismissed on dismissal; both clear
        // Auth.
        Auth = new AuthSheetViewModel(provider, previous, _providers, _openBrowser, OnConnected, OnAuthDismissed);
    }

    private void OnConnected(ProviderConnection connection)
    {
        // The sheet closes first, then tiles refresh so SelectSource passes its connected check
        // and starts a listing, which consumes _retryAfterConnect.
        Auth = null;
        RefreshProviders();
        SelectSource(connection.ProviderId);
    }

    private void OnAuthDismissed()
    {
        Auth = null;
        _retryAfterConnect = null;
    }

    // MARK: - Plumbing

    private void RaiseDerived()
    {
        // Raised in one place because most inputs feed the folder name, the target path and
        // validity together.
        RaisePropertyChanged(nameof(FolderName));
        RaisePropertyChanged(nameof(TargetPathPrefix));
        RaisePropertyChanged(nameof(TargetFolderDisplay));
        RaisePropertyChanged(nameof(TargetPath));
        RaisePropertyChanged(nameof(PathWarning));
        RaisePropertyChanged(nameof(HasPathWarning));
        RaisePropertyChanged(nameof(IsValid));
        RaisePropertyChanged(nameof(CanClone));
        RaisePropertyChanged(nameof(FooterHint));
        RaisePropertyChanged(nameof(DoneText));
    }

    /// <summary>
    /// Picks the saved parent if it still exists, else the first existing parent folder of a
    /// manually added repository, else the user profile folder.
    /// </summary>
    private static string DefaultParentDirectory(UserSettings settings)
    {
        var remembered = settings.CloneParentDirectory;
        if (!string.IsNullOrEmpty(remembered) && Directory.Exists(remembered)) return remembered;
        return settings.ManualRepoPaths.Select(Path.GetDirectoryName).FirstOrDefault(d => !string.IsNullOrEmpty(d) && Directory.Exists(d))
               ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }
}
