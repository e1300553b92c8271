using Avalonia.Controls;

namespace BoxCar.App.Views;

/// <summary>The engine picker: one radio per engine found, plus a custom endpoint.</summary>
public partial class EngineChoiceView : UserControl
{
    public EngineChoiceView()
    {
        InitializeComponent();
    }
}
