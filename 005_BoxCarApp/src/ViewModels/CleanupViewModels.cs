using System.Collections.ObjectModel;
using BoxCar.Core.Models;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

public enum CleanupKind { Volume, Network, Image }

/// <summary>One removable piece — a volume, network, or image — backing a checkbox
/// row in the cleanup dialog. <see cref="IsSelected"/> drives which pieces get swept up.
/// </summary>
public sealed class CleanupItemViewModel : ViewModelBase
{
    private bool _isSelected;

    public CleanupItemViewModel(
        CleanupKind kind, string name, string removalId, string detail, bool isShared)
    {
        Kind = kind;
        Name = name;
        RemovalId = removalId;
        Detail = detail;
        IsShared = isShared;
        // Shared pieces start unchecked, so a default sweep only touches what no other container
        // uses.
        _isSelected = !isShared;
    }

    public CleanupKind Kind { get; }
    public string Name { get; }
    public string Detail { get; }
    public bool IsShared { get; }
    /// <summary>
    /// The name shown to the user and the handle passed to the backend can differ; only networks
    /// are given a different value.
    /// </summary>
    internal string RemovalId { get; }

    /// <summary>
    /// Anything that is not a volume or network labels as an image, matching the default branch in
    /// ExecuteAsync.
    /// </summary>
    public string KindLabel => Kind switch
    {
        CleanupKind.Volume => "Volume",
        CleanupKind.Network => "Network",
        _ => "Image",
    };

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}

/// <summary>Backing model for the <c>ContainerCleanupDialog</c>: lists every volume,
/// network, and image a container holds, shows which are shared with other
/// containers, and removes the container plus the user's selected leftovers.
/// </summary>
public sealed class ContainerCleanupViewModel : ViewModelBase
{
    private readonly AppServices _services;

    public ContainerCleanupViewModel(AppServices services, ContainerInfo info)
    {
        _services = services;
        Info = info;

        // Sharing counts are taken from the store's current snapshot, once, when the dialog opens;
        // later container changes do not update them.
        var others = services.Store.Containers.Items.Where(c => c.Id != info.Id).ToList();

        foreach (var volume in info.Volumes)
        {
            // The count is of other containers mounting the same volume name, not of mounts, so a
            // container listing it twice still counts once.
            int other = others.Count(c => c.Volumes.Contains(volume));
            Items.Add(new CleanupItemViewModel(
                CleanupKind.Volume, volume, volume,
                other == 0
                    ? "Not used by any other container — its data will be permanently deleted."
                    : $"Also mounted by {Plural(other, "other container")} — deleting affects them.",
                isShared: other > 0));
        }

        // The engine's built-in networks are skipped because they cannot be removed.
        foreach (var network in info.Networks.Where(n => n != "bridge" && n != "host" && n != "none"))
        {
            // The container lists networks by name; remove the network by its ID.
            string removalId = services.Store.Networks.Items
                .FirstOrDefault(n => n.Name == network)?.Id ?? network;
            int other = others.Count(c => c.Networks.Contains(network));
            Items.Add(new CleanupItemViewModel(
                CleanupKind.Network, network, removalId,
                other == 0
                    ? "No other container is attached — it will be unclaimed after deletion."
                    : $"Still attached to {Plural(other, "other container")} — deletion will fail while in use.",
                isShared: other > 0));
        }

        // Image sharing is matched on the exact image string the containers report, so a tag and a
        // bare ID for the same image count as different.
        int imageSharers = others.Count(c => c.Image == info.Image);
        var image = services.Store.Images.Items.FirstOrDefault(
            i => i.RepoTags.Contains(info.Image) || i.Id == info.Image);
        // A negative reported size is clamped to zero before the unsigned cast, which would
        // otherwise wrap to a huge value.
        string imageSize = image == null ? "" : " (" + ContainerDetailViewModel.FormatBytes((ulong)Math.Max(image.Size, 0L)) + ")";
        // The image row is always added, even when the store has no matching image entry; the size
        // suffix is then left off.
        Items.Add(new CleanupItemViewModel(
            CleanupKind.Image, info.Image + imageSize, info.Image,
            imageSharers == 0
                ? "No other container uses this image — removing it frees its layers."
                : $"Also used by {Plural(imageSharers, "other container")} — leave it to keep them working.",
            isShared: imageSharers > 0));

        // The button label reads the current selection, so it must re-evaluate when
        // a toggle flips.
        foreach (var item in Items)
        {
            // These subscriptions live as long as the items, which belong to this view model, so
            // nothing needs disposing.
            item.WhenAnyValue(i => i.IsSelected).Subscribe(_ => this.RaisePropertyChanged(nameof(DeleteButtonText)));
        }
    }

    /// <summary>
    /// Only exactly 1 is singular: 0 gives "0 other containers".
    /// </summary>
    private static string Plural(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";

    public ContainerInfo Info { get; }
    public ObservableCollection<CleanupItemViewModel> Items { get; } = new();
    public string Title => $"Remove {Info.Name}?";

    public string DeleteButtonText
    {
        get
        {
            // With 2 of 3 rows checked this reads "Remove container + 2 pieces".
            int checked_ = Items.Count(i => i.IsSelected);
            return checked_ == 0 ? "Remove container" : $"Remove container + {Plural(checked_, "piece")}";
        }
    }

    private string _errorText = "";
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

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    private string _busyText = "";
    public string BusyText
    {
        get => _busyText;
        private set => this.RaiseAndSetIfChanged(ref _busyText, value);
    }

    private bool _containerRemoved;
    /// <summary>True once the container itself is gone — from then on a leftover
    /// failure must not invite a retry that would only fail on the already-removed container.</summary>
    public bool ContainerRemoved
    {
        get => _containerRemoved;
        private set
        {
            this.RaiseAndSetIfChanged(ref _containerRemoved, value);
            this.RaisePropertyChanged(nameof(CancelLabel));
        }
    }

    public string CancelLabel => ContainerRemoved ? "Close" : "Cancel";

    /// <summary>Removes the container, then each selected leftover. Returns false —
    /// with <see cref="ErrorText"/> set — if anything fails: the container removal
    /// aborts, but each individual leftover is attempted independently so one failure
    /// doesn't block the rest.</summary>
    public async Task<bool> ExecuteAsync()
    {
        BusyText = $"Removing {Info.Name}…";
        IsBusy = true;
        ErrorText = "";
        var errors = new List<string>();
        try
        {
            try
            {
                await _services.Backend.RemoveContainerAsync(Info.Id, force: true);
                // Set before any leftover is touched so the dialog offers Close, not a retry, even
                // if every leftover then fails.
                ContainerRemoved = true;
            }
            catch (Exception ex)
            {
                ErrorText = $"Could not remove container: {ex.Message}";
                // The container is still there, so no leftovers are attempted; the finally block
                // still clears IsBusy.
                return false;
            }
            // Leftovers run one at a time in list order: volumes, then networks, then the image.
            foreach (var item in Items.Where(i => i.IsSelected))
            {
                try
                {
                    BusyText = $"Removing {item.KindLabel.ToLowerInvariant()} {item.Name}…";
                    switch (item.Kind)
                    {
                        case CleanupKind.Volume:
                            await _services.Backend.RemoveVolumeAsync(item.RemovalId);
                            break;
                        case CleanupKind.Network:
                            await _services.Backend.RemoveNetworkAsync(item.RemovalId);
                            break;
                        default:
                            await _services.Backend.RemoveImageAsync(item.RemovalId);
                            break;
                    }
                }
                catch (Exception ex) { errors.Add($"{item.KindLabel} {item.Name}: {ex.Message}"); }
            }
        }
        finally
        {
            IsBusy = false;
        }
        if (errors.Count > 0)
        {
            ErrorText = "The container was removed, but some pieces could not be deleted:\n"
                       + string.Join("\n", errors);
            return false;
        }
        return true;
    }
}
