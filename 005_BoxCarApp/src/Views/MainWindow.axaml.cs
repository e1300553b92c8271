using Avalonia.Controls;

namespace BoxCar.App.Views;

/// <summary>
/// The main window: the section sidebar, the current section, the engine status and theme toggle
/// in the title bar, and the licence notice.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
