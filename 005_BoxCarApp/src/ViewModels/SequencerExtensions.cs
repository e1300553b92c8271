using ReactiveUI.Primitives.Concurrency;

namespace BoxCar.App.ViewModels;

/// <summary>
/// RxSchedulers.MainThreadScheduler is a ReactiveUI.Primitives sequencer, while these view models
/// chain System.Reactive and DynamicData operators. Declared in this namespace, this overload is
/// the one `.ObserveOn(RxSchedulers.MainThreadScheduler)` finds, without importing every
/// ReactiveUI.Primitives operator next to System.Reactive's.
/// </summary>
internal static class SequencerExtensions
{
    public static IObservable<T> ObserveOn<T>(this IObservable<T> source, ISequencer sequencer) where T : notnull =>
        ReactiveUI.Primitives.LinqExtensions.ObserveOn(source, sequencer);
}
