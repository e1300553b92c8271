/*
 * Window that hands its button clicks to a FirstRunViewModel and reacts to it, closing with result
 * true when the view model raises Finished and focusing the license key box whenever IsEnteringKey
 * turns true.
 */
using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using BoxCar.App.ViewModels;
using ReactiveUI;

namespace BoxCar.App.Views;

/// <summary>
/// Clean, calm one-time welcome: how will you use BoxCar?
/// </summary>
public partial class FirstRunDialog : Window
{
    public FirstRunDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is FirstRunViewModel vm)
        {
            vm.Finished += (_, _) => Close(true);
            // WhenAnyValue also emits the current value on subscribing, so focus moves at once if
            // the view model is already entering a key.
            vm.WhenAnyValue(v => v.IsEnteringKey).Subscribe(entering =>
            {
                if (entering)
                    Dispatcher.UIThread.Post(() => LicenseKeyBox.Focus());
            });
        }
    }

    /// <summary>
    /// When DataContext is not a FirstRunViewModel, this and the other click handlers do nothing.
    /// </summary>
    private void OnPersonalClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => (DataContext as FirstRunViewModel)?.ChoosePersonal();

    private void OnCommercialClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => (DataContext as FirstRunViewModel)?.ChooseCommercial();

    private void OnEulaClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => (DataContext as FirstRunViewModel)?.OpenEula();
}
