using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using BoxCar.Core;
using DynamicData;
using DynamicData.Binding;
using BoxCar.Core.Models;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

public sealed class VolumesViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly ReadOnlyObservableCollection<VolumeRowViewModel> _volumes;

    public ReadOnlyObservableCollection<VolumeRowViewModel> Volumes => _volumes;

    public VolumesViewModel(AppServices services)
    {
        _services = services;
        // Rows sorted by volume name and bound on the UI thread, as the store may update
        // elsewhere.
        services.Store.Volumes.Connect()
            .Transform(v => new VolumeRowViewModel(services, v))
            .SortBy(r => r.Name)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _volumes)
            .Subscribe();
    }

    public PruneViewModel CreatePruneViewModel() => new(_services, PruneKind.Volumes);
}

public sealed class VolumeRowViewModel : ViewModelBase
{
    private readonly AppServices _services;

    public VolumeInfo Info { get; }
    public string Name => Info.Name;
    public string Driver => Info.Driver;

    public VolumeRowViewModel(AppServices services, VolumeInfo info)
    {
        _services = services;
        Info = info;
    }

    public RemoveResourceViewModel CreateRemoveViewModel() => new(_services, Info);
}
