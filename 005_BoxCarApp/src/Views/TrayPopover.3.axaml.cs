using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using BoxCar.App.Domain;
using BoxCar.App.Services;
using BoxCar.App.ViewModels;
using BoxCar.Core.Services;

namespace BoxCar.App.Views;

/// <summary>
/// Tray popover window that lists the project tiles in collapsible groups.
/// </summary>
public partial class TrayPopover : Window
{
}
