/*
 * Avalonia user control whose constructor loads its markup-defined content.
 */
using Avalonia.Controls;

namespace BoxCar.App.Views;

public partial class ServicesView : UserControl
{
    public ServicesView()
    {
        // Without this call the control shows none of its markup.
        InitializeComponent();
    }
}
