/*
 * Lists images and pulls new ones by reference. A DynamicData pipeline turns each stored image
 * into a row view model, sorts rows by display name and binds them on the main thread, so Rows
 * follows the store without manual refresh. PullCommand is enabled only while a non-blank
 * reference is entered and no pull is running; PullAsync writes progress into PullStatus and
 * clears the reference on success. Each row precomputes its size text and whether any container
 * uses the image.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using BoxCar.Core;
using BoxCar.Core.Models;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

public sealed class ImagesViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly ReadOnlyObservableCollection<ImageRowViewModel> _rows;
    private string _pullReference = "";
    private string _pullStatus = "";
    private bool _isPulling;

    public ReadOnlyObservableCollection<ImageRowViewModel> Rows => _rows;
    public ReactiveCommand<Unit, Unit> PullCommand { get; }

    public ImagesViewModel(AppServices services)
    {
        _services = services;

        // ObserveOn before Bind makes the bound collection change on the main thread, where the UI
        // reads it.
        services.Store.Images.Connect()
            .Transform(i => new ImageRowViewModel(services, i))
            .SortBy(r => r.Info.DisplayName)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _rows)
            .Subscribe();

        // Re-evaluated whenever either property changes; e.g. a reference of only spaces keeps the
        // command disabled.
        var canPull = this.WhenAnyValue(
            vm => vm.PullReference,
            vm => vm.IsPulling,
            (reference, pulling) => !string.IsNullOrWhiteSpace(reference) && !pulling);
        PullCommand = ReactiveCommand.CreateFromTask(PullAsync, canPull);
    }

    public PruneViewModel CreatePruneViewModel() => new(_services, PruneKind.Images);

    public string PullReference
    {
        get => _pullReference;
        set => this.RaiseAndSetIfChanged(ref _pullReference, value);
    }

    public string PullStatus
    {
        get => _pullStatus;
        private set => this.RaiseAndSetIfChanged(ref _pullStatus, value);
    }

    public bool IsPulling
    {
        get => _isPulling;
        private set => this.RaiseAndSetIfChanged(ref _isPulling, value);
    }

    private async Task PullAsync()
    {
        // IsPulling also feeds canPull, disabling the command for the whole pull.
        IsPulling = true;
        PullStatus = $"Pulling {PullReference}…";
        try
        {
            // Each report is posted to the UI thread; with Total 0 only the status is shown,
            // otherwise a percentage, e.g. Current 50 of Total 200 gives "… 25%", with 100L making
            // the multiply use long arithmetic.
            var progress = new Progress<PullProgress>(p =>
                Dispatcher.UIThread.Post(() =>
                    PullStatus = p.Total > 0 ? $"{p.Status} {100L * p.Current / p.Total}%" : p.Status));
            // The reference is trimmed for the backend, though the status line shows it as typed.
            await _services.Backend.PullImageAsync(PullReference.Trim(), progress);
            PullStatus = "Done";
            // Clearing the reference on success disables the command until a new one is entered.
            PullReference = "";
        }
        catch (System.Exception ex)
        {
            PullStatus = "Pull failed: " + ex.Message;
        }
        finally
        {
            IsPulling = false;
        }
    }
}

public sealed class ImageRowViewModel : ViewModelBase
{
    private readonly AppServices _services;

    public ImageInfo Info { get; }
    public string SizeText { get; }
    public bool InUse { get; }

    public ImageRowViewModel(AppServices services, ImageInfo info)
    {
        _services = services;
        Info = info;
        // Negative sizes are clamped to zero before the unsigned conversion.
        SizeText = ContainerDetailViewModel.FormatBytes((ulong)System.Math.Max(info.Size, 0));
        // Taken from a snapshot of the store's containers when the row is built.
        InUse = ResourceUsage.ContainersUsingImage(info, services.Store.Containers.Items.ToArray()).Count > 0;
    }

    public RemoveResourceViewModel CreateRemoveViewModel() => new(_services, Info);
}
