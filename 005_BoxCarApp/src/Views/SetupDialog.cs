using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

/// <summary>
/// Setup/repair dialog for the app's prerequisites. Install, recheck and restart run only when the
/// user clicks the matching button. The dialog stays open until the prerequisite gate is clear.
/// </summary>
public partial class SetupDialog : Avalonia.Controls.Window
{
    public SetupDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// DataContext can be unset or of another type, so every handler reads it once and bails on
    /// null instead of throwing.
    /// </summary>
    private SetupViewModel? ViewModel => DataContext as SetupViewModel;

    private async void OnInstallClick(object? sender, RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;
        await vm.InstallAsync();
        CloseIfCleared(vm);
    }

    private async void OnRecheckClick(object? sender, RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;
        await vm.RecheckAsync();
        CloseIfCleared(vm);
    }

    /// <summary>
    /// Restart never closes the dialog; the gate is not rechecked here.
    /// </summary>
    private async void OnRestartClick(object? sender, RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is not null) await vm.RestartMachineAsync();
    }

    private void OnQuitClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Only install and recheck call this, after their await, so the dialog closes only once the
    /// gate reports clear.
    /// </summary>
    private void CloseIfCleared(SetupViewModel vm)
    {
        if (vm.IsGateClear) Close();
    }
}
