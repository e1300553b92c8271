/*
 * Shows the engine's networks as rows sorted by name, kept in step with the store through a
 * DynamicData pipeline bound on the main thread, and creates prune and single-network remove
 * dialogs.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using BoxCar.Core;
using DynamicData;
using DynamicData.Binding;
using BoxCar.Core.Models;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

public sealed class NetworksViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly ReadOnlyObservableCollection<NetworkRowViewModel> _rows;

    public ReadOnlyObservableCollection<NetworkRowViewModel> Rows => _rows;

    public NetworksViewModel(AppServices services)
    {
        _services = services;
        // ObserveOn before Bind keeps every change to Rows on the main thread, where the UI reads
        // it.
        services.Store.Networks.Connect()
            .Transform(n => new NetworkRowViewModel(services, n))
            .SortBy(r => r.Info.Name)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _rows)
            .Subscribe();
    }

    public PruneViewModel CreatePruneViewModel() => new(_services, PruneKind.Networks);
}

public sealed class NetworkRowViewModel : ViewModelBase
{
    private readonly AppServices _services;

    public NetworkInfo Info { get; }

    /// <summary>Built-in networks ship with the engine and can't be removed.</summary>
    public bool CanRemove => !Info.IsBuiltIn;

    public NetworkRowViewModel(AppServices services, NetworkInfo info)
    {
        _services = services;
        Info = info;
    }

    /// <summary>
    /// The remove dialog receives this row's network info.
    /// </summary>
    public RemoveResourceViewModel CreateRemoveViewModel() => new(_services, Info);
}
