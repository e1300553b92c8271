using System.Reactive;
using BoxCar.Core;
using BoxCar.Core.Models;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// The confirmation for a prune, and once it has run, its result.
///
/// <para>Preview and result are ours, derived from what BoxCar last read. The engine
/// makes its own decision about what to remove.</para>
///
/// <para>A volume still mounted by a stopped container is the case worth reading twice.
/// Compose stops containers but leaves volumes, so a stopped stack has one. Removing the
/// container does not free the volume, which means tearing a stack down shows up here
/// as data. The preview includes it because BoxCar cannot tell that apart, so the
/// explanation is what separates that from genuine accumulation.</para>
/// </summary>
public sealed class PruneViewModel : ViewModelBase
{
    private readonly AppServices _services;

    private bool _isBusy;

    public PruneViewModel(AppServices services, PruneKind kind)
    {
        _services = services;
        Kind = kind;

        // The preview is computed once, from snapshots of the store's lists taken here, so it does
        // not follow changes made while the sheet is open; the spread copies keep the prediction
        // from reading collections the poller may still be replacing.
        Candidates = PrunePreview
            .For(kind,
                [.. services.Store.Containers.Items],
                [.. services.Store.Images.Items],
                [.. services.Store.Volumes.Items],
                [.. services.Store.Networks.Items])
            .Select(c => new PruneCandidateViewModel(c))
            .ToList();
    }

    public PruneKind Kind { get; }

    public IReadOnlyList<PruneCandidateViewModel> Candidates { get; }

    /// <summary>
    /// Anything not images or volumes reads as a network, so a new PruneKind value falls through to
    /// "network" wording here, in Description and in the backend call.
    /// </summary>
    private string Noun => Kind switch
    {
        PruneKind.Images => "image",
        PruneKind.Volumes => "volume",
        _ => "network",
    };

    public string Title => "Prune unused " + Noun + "s?";

    public string Description => Kind switch
    {
        PruneKind.Images =>
            "Untagged images that nothing runs from will be deleted. " +
            "Pulling them again is all it takes to get them back.",

        PruneKind.Volumes =>
            "Every volume that no container mounts will be deleted, along with " +
            "the data inside it. This cannot be undone.",

        _ =>
            "Networks with nothing attached will be removed. Compose creates its " +
            "own network again the next time a stack starts.",
    };

    /// <summary>
    /// Only volumes carry this warning: it is the one place a prune can take something
    /// a person still values, which is exactly what the explanation has to be honest
    /// about.
    /// </summary>
    public string? Caution => Kind == PruneKind.Volumes
        ? "Stopping a stack keeps its volumes. Removing its containers does not, " +
          "so a stack you tore down earlier has its data listed below."
        : null;

    public bool HasCaution => Caution is not null;

    public string Disclaimer =>
        "Forecast from the " + Noun + " list as BoxCar last read it. The engine " +
        "decides what actually goes, and the result is reported here once it has run.";

    public bool HasCandidates => Candidates.Count > 0;

    public string EmptyText => "No " + Noun + " looks unused right now.";

    /// <summary>
    /// Singular only for exactly one; zero never reaches the button because CanConfirm is false
    /// without candidates.
    /// </summary>
    public string ConfirmText =>
        Candidates.Count == 1 ? "Prune 1 " + Noun : $"Prune {Candidates.Count} {Noun}s";

    /// <summary>
    /// Derived from three values, so each of their setters raises CanConfirm itself; adding a
    /// fourth input means raising it there too.
    /// </summary>
    public bool CanConfirm => HasCandidates && !IsBusy && !IsDone;

    public string CancelLabel => IsDone ? "Close" : "Cancel";

    /// <summary>
    /// True from the moment the prune is launched until the engine has answered. Once
    /// <see cref="IsDone"/> is set the prune will not be started again, and the button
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
    /// Set once the engine has answered, whether or not it removed anything.
    ///
    /// <para>It has to disable the confirm button as well as relabelling it: a button
    /// that still reads "Prune" after a prune that removed nothing is inviting a second
    /// one, and a second prune comes back empty, which looks like the whole thing
    /// failed rather than that there was nothing left.</para>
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

    /// <summary>What the engine removed, read back from it rather than predicted.</summary>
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
        // Clearing both texts before the call means a retry after a failure never shows the old
        // error beside a new result.
        IsBusy = true;
        ErrorText = "";
        ResultText = "";

        try
        {
            var result = Kind switch
            {
                PruneKind.Images => await _services.Backend.PruneImagesAsync(),
                PruneKind.Volumes => await _services.Backend.PruneVolumesAsync(),
                _ => await _services.Backend.PruneNetworksAsync(),
            };

            // IsDone is set before the result text and before reconciling, so the confirm button
            // is disabled as soon as the engine has answered, even if the read-back hangs.
            IsDone = true;
            ResultText = Describe(result);

            // The list is already stale by whatever the prune removed, so a response
            // that arrives but never reads back leaves it showing things that are gone.
            try
            {
                // Reconcile failures are swallowed on purpose: the prune itself succeeded, and
                // reporting this as "Prune failed" would contradict the result shown.
                await _services.Store.ReconcileAsync();
            }
            catch
            {
                // The poller keeps trying, and the result above stands as it is.
            }
        }
        catch (Exception ex)
        {
            // Only a failed engine call lands here, so IsDone stays false and the prune can be
            // confirmed again.
            ErrorText = "Prune failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private string Describe(PruneResult result)
    {
        // Zero removed is a normal answer, not an error: the engine may disagree with the
        // forecast, for example when something was in use after BoxCar last read it.
        if (result.Removed.Count == 0)
        {
            return "The engine removed no " + Noun + "s.";
        }

        var what = result.Removed.Count == 1
            ? "1 " + Noun
            : $"{result.Removed.Count} {Noun}s";

        // Reclaimed space is mentioned only when positive; network prunes and zero-byte results
        // read as a plain count, e.g. "Removed 3 networks."
        return result.SpaceReclaimed > 0
            ? $"Removed {what} and reclaimed {ContainerDetailViewModel.FormatBytes(result.SpaceReclaimed)}."
            : $"Removed {what}.";
    }
}
