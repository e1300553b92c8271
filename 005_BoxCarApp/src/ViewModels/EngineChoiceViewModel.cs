using System.Collections.ObjectModel;
using System.Reactive;
using Avalonia.Threading;
using BoxCar.Core;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// One selectable way of getting an engine. Three shapes feed the same list,
/// because they converge on the same saved setting and the same start path.
/// </summary>
public sealed class EngineOptionViewModel : ViewModelBase
{
    private readonly EngineChoiceViewModel _owner;
    private bool _isSelected;

    internal EngineOptionViewModel(
        EngineChoiceViewModel owner, string? choice, string title, string detail,
        bool isCustom = false)
    {
        _owner = owner;
        Choice = choice;
        Title = title;
        Detail = detail;
        IsCustom = isCustom;
    }

    /// <summary>
    /// The value this option saves, or null when it is completed by the custom
    /// box.
    /// </summary>
    public string? Choice { get; }

    public string Title { get; }
    public string Detail { get; }

    public bool HasDetail => Detail.Length > 0;

    public bool IsCustom { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning early on an unchanged value keeps a re-set of true from calling OnSelected
            // and saving the same choice again.
            if (_isSelected == value) return;
            this.RaiseAndSetIfChanged(ref _isSelected, value);
            if (value) _owner.OnSelected(this);
        }
    }

    /// <summary>
    /// Sets the flag without calling back into the owner, so the owner can clear or set options
    /// without each one re-entering OnSelected.
    /// </summary>
    internal void SetSelected(bool value) => this.RaiseAndSetIfChanged(ref _isSelected, value);
}

/// <summary>
/// Which engine BoxCar talks to, reached on the first run and from Settings.
/// The radio buttons come from one collection rather than being written out one
/// by one, because "whichever Docker Desktop is running, and the one behind the
/// docker context" should not need a code change before a sixth option exists.
/// </summary>
public sealed class EngineChoiceViewModel : ViewModelBase
{
    private readonly SettingsStore _settings;
    private readonly string _launchChoice;
    private EngineOptionViewModel? _selected;
    private string? _customEndpointError;
    private bool _isScanning;

    /// <summary>
    /// What the settings file says now. Moves when the person picks an option,
    /// while <see cref="_launchChoice"/> does not, which is how the screen knows
    /// a restart is needed.
    /// </summary>
    private string _savedChoice;

    public EngineChoiceViewModel(
        SettingsStore settings, bool bundledAvailable, string? launchChoice,
        IReadOnlyList<DiscoveredEngine>? discovered = null)
    {
        _settings = settings;
        BundledAvailable = bundledAvailable;
        // An empty stored choice means the first run has not been answered; the default then is
        // bundled where this copy has it, else auto.
        _savedChoice = settings.Current.EngineChoice.Length > 0
            ? EngineSelection.Effective(settings.Current)
            : bundledAvailable ? "bundled" : "auto";
        // With no launch choice given, the screen starts out agreeing with the settings file, so
        // NeedsRelaunch begins false.
        _launchChoice = launchChoice ?? _savedChoice;
        RescanCommand = ReactiveCommand.CreateFromTask(RescanAsync);

        Build(discovered ?? []);
        // Only a caller that passed no engines gets a background scan; the list is built at once
        // from nothing so the built-in options show while it runs.
        if (discovered == null) _ = RescanAsync();
    }

    public bool BundledAvailable { get; }

    public ObservableCollection<EngineOptionViewModel> Options { get; } = [];

    public ReactiveCommand<Unit, Unit> RescanCommand { get; }

    public string? SavedChoice
    {
        get => _savedChoice;
        private set
        {
            this.RaiseAndSetIfChanged(ref _savedChoice, value);
            this.RaisePropertyChanged(nameof(NeedsRelaunch));
        }
    }

    public bool NeedsRelaunch => SavedChoice != _launchChoice;

    public bool IsCustomSelected => _selected?.IsCustom == true;

    public bool IsScanning
    {
        get => _isScanning;
        private set => this.RaiseAndSetIfChanged(ref _isScanning, value);
    }

    private string _customEndpoint = "";

    public string CustomEndpoint
    {
        get => _customEndpoint;
        set
        {
            this.RaiseAndSetIfChanged(ref _customEndpoint, value);

            // Typing saves straight away. A checked-for-Apply paste behind a
            // restart prompt is asking three questions where one would do.
            if (IsCustomSelected) SaveCustom();
        }
    }

    public string? CustomEndpointError
    {
        get => _customEndpointError;
        private set
        {
            this.RaiseAndSetIfChanged(ref _customEndpointError, value);
            this.RaisePropertyChanged(nameof(HasCustomEndpointError));
        }
    }

    public bool HasCustomEndpointError => CustomEndpointError != null;

    /// <summary>
    /// Whether something was found running that BoxCar did not start, which is
    /// the case worth naming in the notice.
    /// </summary>
    public bool FoundLiveExternalEngine { get; private set; }

    private async System.Threading.Tasks.Task RescanAsync()
    {
        IsScanning = true;
        try
        {
            IReadOnlyList<DiscoveredEngine> found =
                await DockerEndpointLocator.DiscoverAsync().ConfigureAwait(false);
            // Discovery resumes off the UI thread because of ConfigureAwait(false), and Build
            // changes a bound collection, so it is moved back onto the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() => Build(found));
        }
        finally
        {
            // The await may resume off the UI thread, and IsScanning is bound, so it is cleared there.
            Dispatcher.UIThread.Post(() => IsScanning = false);
        }
    }

    internal void Build(IReadOnlyList<DiscoveredEngine> discovered)
    {
        FoundLiveExternalEngine = discovered.Any(e => e.IsLive);
        // Build replaces every option, so selection is rebuilt from SavedChoice below rather than
        // kept from the old list.
        Options.Clear();

        // Bundled leads when this copy of BoxCar has one, because it is the only
        // option under which BoxCar can size and reset what it tells people to.
        if (BundledAvailable)
        {
            Options.Add(new EngineOptionViewModel(
                this, "bundled",
                "BoxCar engine (recommended)",
                "BoxCar runs its own engine. It starts fastest, and BoxCar can size and reset it."));
        }

        Options.Add(new EngineOptionViewModel(
            this, "auto",
            "Whichever engine is running",
            "BoxCar works alongside the engine your docker context points at, or the first one it finds running."));

        // Found engines are listed whether or not they answered.
        foreach (DiscoveredEngine engine in discovered)
        {
            string state = engine.IsLive ? "running" : "not running";
            // The endpoint URI string is both the saved value and, through SameChoice, what
            // matches a saved endpoint back to this row.
            Options.Add(new EngineOptionViewModel(
                this, engine.Endpoint.Uri.ToString(),
                engine.ProductName, $"{state} · {engine.Endpoint.Uri}"));
        }

        EngineOptionViewModel custom = new(this, null, "Another endpoint…",
            "A socket, pipe or tcp:// address of your own.", isCustom: true);
        Options.Add(custom);

        // Exactly one option is selected when this has finished. Nothing else
        // keeps it consistent, and a tree of radio buttons with none chosen is
        // the quiet way for "Start BoxCar" to do nothing.
        EngineOptionViewModel? selected =
            Options.FirstOrDefault(o => o.Choice != null && SameChoice(o.Choice, SavedChoice));

        if (selected == null)
        {
            // A choice that is neither built in nor a found engine is an endpoint
            // of the person's own, and it belongs in the custom box, not hidden.
            _customEndpoint = SavedChoice is "bundled" or "auto" ? "" : SavedChoice!;
            this.RaisePropertyChanged(nameof(CustomEndpoint));

            // A saved "bundled" on a copy without a bundled engine falls back to auto instead of
            // showing the custom box empty.
            selected = SavedChoice == "bundled" && !BundledAvailable
                ? Options.First(o => o.Choice == "auto")
                : custom;
        }

        _selected = selected;
        foreach (EngineOptionViewModel option in Options)
            option.SetSelected(option == selected);

        this.RaisePropertyChanged(nameof(IsCustomSelected));
        this.RaisePropertyChanged(nameof(FoundLiveExternalEngine));
    }

    internal void OnSelected(EngineOptionViewModel option)
    {
        _selected = option;

        // Causing IsSelected to go false on every other option is what makes the
        // radio buttons exclusive, and it has to be done here because the bindings
        // set individual properties rather than rebuilding the list.
        foreach (EngineOptionViewModel other in Options)
        {
            if (other != option) other.SetSelected(false);
        }

        this.RaisePropertyChanged(nameof(IsCustomSelected));

        if (option.IsCustom)
        {
            // Selecting the custom option saves whatever is already in the box; an empty box saves
            // nothing and leaves the previous choice in place.
            SaveCustom();
            return;
        }

        // Clears any error from the custom box, which no longer applies once a listed option is
        // chosen.
        CustomEndpointError = null;
        Save(option.Choice!);
    }

    /// <summary>
    /// Records the default when the person chose nothing at all, which is what
    /// Start BoxCar is taken to mean. Without it the first run would only count
    /// as answered once they had moved and moved back.
    /// </summary>
    public void Confirm()
    {
        if (_settings.Current.EngineChoice.Length == 0) Save(SavedChoice!);
    }

    private void SaveCustom()
    {
        string value = CustomEndpoint.Trim();
        // Empty is not an error, just no choice yet; the previously saved choice stays.
        if (value.Length == 0)
        {
            CustomEndpointError = null;
            return;
        }

        CustomEndpointError = EngineSelection.Validate(value);
        // Only a value that validates is saved, so a half-typed address never reaches the settings
        // file.
        if (CustomEndpointError == null) Save(value);
    }

    private void Save(string choice)
    {
        _settings.Update(s => EngineSelection.Apply(s, choice));
        SavedChoice = choice;
    }

    /// <summary>
    /// Trailing-slash and scheme-case differences are not a different engine,
    /// and treating them as one would leave a saved pipe showing no selection.
    /// </summary>
    private static bool SameChoice(string a, string b)
    {
        if (a == b) return true;
        // Both must parse as absolute URIs; anything else, such as "bundled", only matches by
        // exact string.
        return Uri.TryCreate(a, UriKind.Absolute, out Uri? x)
            && Uri.TryCreate(b, UriKind.Absolute, out Uri? y)
            && DockerEndpointLocator.Normalize(x) == DockerEndpointLocator.Normalize(y);
    }
}
