/*
 * Code-behind for an Avalonia view that loads its XAML layout when constructed.
 */
namespace BoxCar.App.Views;

using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Media.Immutable;
using BoxCar.Core.Models;
using BoxCar.ViewModels;


public partial class AiPicker : UserControl
{
    public AiPicker()
    {
        // Loads the paired .axaml markup into this control.
        InitializeComponent();
    }
}
