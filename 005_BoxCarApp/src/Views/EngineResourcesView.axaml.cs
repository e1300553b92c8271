/*
 * Avalonia user control code-behind that only loads its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BoxCar.App.ViewModels;
namespace BoxCar.App.Views;

public partial class EngineResourcesView : UserControl
{
    public EngineResourcesView()
    {
        // Builds the child controls from the markup; must run before they are used.
        InitializeComponent();
    }
}
