using Avalonia.Controls;

namespace BoxCar.App.Views;

/// <summary>
/// The "clone a repo" sheet.
/// </summary>
public partial class CloneRepoDialog : Window
{
}
