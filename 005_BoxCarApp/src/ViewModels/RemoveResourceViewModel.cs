using System.Reactive;
using BoxCar.Core;
using BoxCar.Core.Models;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

public enum ResourceKind
{
    Volume,
    Network,
    Image,
}

/// <summary>
/// The confirmation for removing a single volume, network or image, and once it has run,
/// its result. Its own sheet rather than the generic run sheet: a removal has no output
/// stream.
///
/// <para>Removing any of them fails while a container still uses it, and the engine says
/// so in its own words. That refusal is not paraphrased.</para>
/// </summary>
public sealed class RemoveResourceViewModel : ViewModelBase
{
    private readonly AppServices _services;

    /// <summary>
    /// Kept apart from Name: volumes are removed by name, while networks and images are removed by
    /// id and only shown by name.
    /// </summary>
    private readonly string _removalId;

    private bool _isBusy;

    public ResourceKind Kind { get; }

    public string Name { get; }

    /// <summary>
    /// The containers standing in the way, so they can be said by name before anything is
    /// attempted. Every one of them, running or stopped, because every one of them blocks.
    /// </summary>
    public IReadOnlyList<string> HeldBy { get; }

    /// <summary>A named volume, and the containers that mount it.</summary>
    public RemoveResourceViewModel(AppServices services, VolumeInfo volume) : this(
        services, ResourceKind.Volume, volume.Name, volume.Name,
        ResourceUsage.ContainersUsingVolume(
            volume.Name,
            [.. services.Store.Containers.Items]))
    {
    }

    /// <summary>A network, and the containers attached to it.</summary>
    public RemoveResourceViewModel(AppServices services, NetworkInfo network) : this(
        services, ResourceKind.Network, network.Name, network.Id,
        ResourceUsage.ContainersOnNetwork(
            network.Name,
            [.. services.Store.Containers.Items]))
    {
    }

    /// <summary>An image, and the containers using it.</summary>
    public RemoveResourceViewModel(AppServices services, ImageInfo image) : this(
        services, ResourceKind.Image,
        image.DisplayName, image.Id,
        ResourceUsage.ContainersUsingImage(
            image,
            [.. services.Store.Containers.Items]))
    {
    }

    private RemoveResourceViewModel(
        AppServices services,
        ResourceKind kind,
        string name,
        string removalId,
        IReadOnlyList<string> heldBy)
    {
        _services = services;
        _removalId = removalId;
        Kind = kind;
        Name = name;
        HeldBy = heldBy;
    }

    private string Noun => Kind switch
    {
        ResourceKind.Volume => "volume",
        ResourceKind.Network => "network",
        _ => "image",
    };

    public string Title => $"Remove {Noun} {Name}?";

    public string Description => Kind switch
    {
        ResourceKind.Volume =>
            "The volume and everything stored in it will be deleted. This cannot be undone.",

        ResourceKind.Network =>
            "The network will be removed. Compose creates its own again the next " +
            "time a stack starts.",

        _ =>
            "The image will be deleted. Pulling it again is all it takes to get " +
            "it back.",
    };

    /// <summary>
    /// Null when nothing is holding the resource. Otherwise the engine's refusal, in
    /// advance, with the names of the containers in the way.
    /// </summary>
    public string? Caution => HeldBy.Count == 0
        ? null
        : Kind switch
        {
            ResourceKind.Volume =>
                ResourceUsage.Describe(HeldBy) +
                " still mounts it. The engine will not remove a volume a container " +
                "is using, even a stopped one, so this will fail until those " +
                "containers are removed.",

            ResourceKind.Network =>
                ResourceUsage.Describe(HeldBy) +
                " is still attached. The engine will not remove a network with " +
                "containers on it, so this will fail until they are removed.",

            _ =>
                ResourceUsage.Describe(HeldBy) +
                " runs from it. The engine will not remove an image a container is " +
                "using, so this will fail until those containers are removed.",
        };

    public bool HasCaution => Caution is not null;

    /// <summary>
    /// Unlike a prune, no emptiness check: a single removal always has exactly one target.
    /// </summary>
    public bool CanConfirm => !IsBusy && !IsDone;

    public string ConfirmText => "Remove " + Noun;

    public string CancelLabel => IsDone ? "Close" : "Cancel";

    /// <summary>
    /// True from the moment the remove is launched until the engine has answered. Once
    /// <see cref="IsDone"/> is set the remove will not be started again, and the button
    /// relabels itself to say so.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isBusy, value);
            this.RaisePropertyChanged(nameof(CanConfirm));
        }
    }

    private bool _isDone;

    /// <summary>
    /// Set once the engine has answered and the remove succeeded.
    ///
    /// <para>It has to disable the confirm button as well as relabelling it: a button that
    /// still reads "Remove" after a removal is inviting a second one, and the second
    /// attempt comes back as the engine refusing to remove something that is already gone,
    /// which looks like the whole thing failed rather than that it worked.</para>
    /// </summary>
    public bool IsDone
    {
        get => _isDone;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isDone, value);
            this.RaisePropertyChanged(nameof(CanConfirm));
            this.RaisePropertyChanged(nameof(CancelLabel));
        }
    }

    private string _resultText = "";

    public string ResultText
    {
        get => _resultText;
        private set
        {
            this.RaiseAndSetIfChanged(ref _resultText, value);
            this.RaisePropertyChanged(nameof(HasResult));
        }
    }

    public bool HasResult => ResultText.Length > 0;

    private string _errorText = "";

    /// <summary>The engine's refusal, in its own words.</summary>
    public string ErrorText
    {
        get => _errorText;
        private set
        {
            this.RaiseAndSetIfChanged(ref _errorText, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => ErrorText.Length > 0;

    public async Task ExecuteAsync()
    {
        IsBusy = true;
        // Cleared so a retry after a refusal does not show the earlier refusal alongside the new
        // outcome.
        ErrorText = "";
        ResultText = "";

        try
        {
            switch (Kind)
            {
                case ResourceKind.Volume:
                    await _services.Backend.RemoveVolumeAsync(_removalId);
                    break;
                case ResourceKind.Network:
                    await _services.Backend.RemoveNetworkAsync(_removalId);
                    break;
                default:
                    await _services.Backend.RemoveImageAsync(_removalId);
                    break;
            }

            // Only reached when the backend call returns without throwing, so IsDone means the
            // removal succeeded; a refusal leaves it false and the sheet can retry.
            IsDone = true;
            ResultText = $"Removed {Noun} {Name}.";

            // The list is already stale by the removal that succeeded, so a response
            // that arrives but never reads back leaves it showing something that is gone.
            try
            {
                // A failed read-back is swallowed because the removal already succeeded and its
                // result is shown; the poller catches up later.
                await _services.Store.ReconcileAsync();
            }
            catch
            {
                // The poller keeps trying, and the result above stands as it is.
            }
        }
        catch (Exception ex)
        {
            // The exception message is appended unaltered so the engine's refusal reads in its own
            // words.
            ErrorText = $"Could not remove {Noun} {Name}: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
