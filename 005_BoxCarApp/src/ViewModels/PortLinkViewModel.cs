using System.Diagnostics;
using System.Reactive;
using ReactiveUI;
using BoxCar.Core.Models;

namespace BoxCar.App.ViewModels;

/// <summary>A container's published port, which opens in the browser when clicked.</summary>
public sealed class PortLinkViewModel : ViewModelBase
{
    private readonly PortMapping _port;

    public PortLinkViewModel(PortMapping port)
    {
        _port = port;
        OpenCommand = ReactiveCommand.Create(Open);
    }

    public string Display => _port.Display;

    /// <summary>Whether there is an address to open at all.</summary>
    public bool HasUrl => _port.LocalUrl != null;

    public ReactiveCommand<Unit, Unit> OpenCommand { get; }

    /// <summary>
    /// UseShellExecute is what hands a URL to the default browser; without it the URL would be run
    /// as an executable path and fail.
    /// </summary>
    private void Open()
    {
        // Checked again because the command is bound whether or not HasUrl is true.
        if (_port.LocalUrl == null) return;
        try
        {
            Process.Start(new ProcessStartInfo(_port.LocalUrl) { UseShellExecute = true });
        }
        catch
        {
            // Launching a browser can fail on a machine with none configured.
        }
    }
}
