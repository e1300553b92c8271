using Avalonia.Controls;

namespace BoxCar.App.Views;

public partial class ContainerDetailView : UserControl
{
}
