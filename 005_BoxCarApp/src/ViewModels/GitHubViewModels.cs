using BoxCar.Core;
using BoxCar.Core.Git.Providers;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>One row in the connect screen's provider list: an icon in a tile, the
/// provider's name, and whether the user is already connected — shown beneath the
/// name (the account handle when connected, <c>connect</c> when not).
/// </summary>
public sealed class ProviderTileViewModel : ViewModelBase
{
    public ProviderTileViewModel(GitProvider provider)
    {
        Provider = provider;
    }

    public GitProvider Provider { get; }
    public string Id => Provider.Id;
    public string Name => Provider.Name;
    public string Glyph => Provider.Glyph;
    public ProviderConnection? Connection => _connection;

    private bool _isConnected;
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isConnected, value);
            // SubLabel and AccessibleName derive from IsConnected, so they are raised with it.
            this.RaisePropertyChanged(nameof(SubLabel));
            this.RaisePropertyChanged(nameof(AccessibleName));
        }
    }
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    private ProviderConnection? _connection;
    public string Username => _connection?.Username ?? "";

    /// <summary>The account line in the tile: the <c>@</c>-prefixed handle when connected,
    /// <c>reconnect</c> when a stored connection is no longer valid, <c>connect</c>
    /// otherwise — derived from cached state only.</summary>
    public string SubLabel => IsConnected
        ? "@" + Username.Split('@')[0]
        : (_connection != null ? "reconnect" : "connect");

    /// <summary>The row's screen-reader name: the add prompt when nobody is
    /// connected, otherwise the connected account.</summary>
    public string AccessibleName => IsConnected
        ? $"{Name}, connected as {Username}"
        : $"Connect {Name}";

    /// <summary>Applies a connection and whether it is still valid. Pass
    /// <c>alive: false</c> to mark the tile as disconnected while keeping the
    /// username for the "reconnect" hint.</summary>
    public void Apply(ProviderConnection? connection, bool alive)
    {
        _connection = connection;
        // A connection that is no longer alive keeps its username but counts as disconnected,
        // which makes SubLabel read "reconnect".
        IsConnected = connection != null && alive;
        // Username reads the connection field directly, so it needs its own notification even when
        // IsConnected does not change.
        this.RaisePropertyChanged(nameof(Username));
        this.RaisePropertyChanged(nameof(SubLabel));
    }
}

/// <summary>One selectable option in the connect screen's repository-source picker,
/// with an optional glyph.
/// </summary>
public sealed class SourceOptionViewModel : ViewModelBase
{
    public SourceOptionViewModel(string id, string label, string? glyph)
    {
        Id = id;
        Label = label;
        Glyph = glyph;
    }

    public string Id { get; }
    public string Label { get; }
    public string? Glyph { get; }
    public bool HasGlyph => Glyph != null;

    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set => this.RaiseAndSetIfChanged(ref _isChecked, value);
    }
}

/// <summary>One row in the searchable repository list.</summary>
public sealed class RemoteRepoRowViewModel : ViewModelBase
{
    private readonly DateTimeOffset _now;

    public RemoteRepoRowViewModel(RemoteRepository repo, DateTimeOffset now)
    {
        _now = now;
        Repo = repo;
    }

    public RemoteRepository Repo { get; }
    public string OwnerPrefix => Repo.Owner + "/";
    public string Name => Repo.Name;
    public string Description => Repo.Description ?? "";
    public bool HasDescription => Description.Length > 0;
    public bool IsPrivate => Repo.IsPrivate;
    public string Visibility => Repo.IsPrivate ? "Private" : "Public";

    /// <summary>Default branch and a relative update time, e.g. "main · 3 days ago".</summary>
    public string Meta
    {
        get
        {
            string when = RelativeTime.Format(Repo.UpdatedAt, _now);
            // Empty parts are dropped so that a missing branch leaves no leading separator.
            return string.Join(" · ", new[] { Repo.DefaultBranch, when }.Where(s => !string.IsNullOrEmpty(s)));
        }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
