/*
 * Code-behind for an Avalonia user control whose constructor loads the control's layout from its
 * XAML markup.
 */
namespace BoxCar.App.Controls;

using Avalonia.Controls;

using System.IO.Pipes;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Threading;

using ConsoleLib;

using BoxCar.Core.Models;
using BoxCar.Core.Services;
using BoxCar.ViewModels;

using Iciclecreek.Avalonia.Terminal;

public partial class LiteSandbox : UserControl
{
    public LiteSandbox()
    {
        // Builds the child controls from the paired .axaml file, so named children exist only
        // after this call.
        InitializeComponent();
    }
}
