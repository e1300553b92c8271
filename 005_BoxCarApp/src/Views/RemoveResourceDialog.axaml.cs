/*
 * Window code-behind where Cancel closes the window and Confirm awaits ExecuteAsync, but only when
 * DataContext is a RemoveResourceViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

public partial class RemoveResourceDialog : Window
{
	public RemoveResourceDialog()
	{
		InitializeComponent();
	}

	private void OnCancelClick(object? sender, RoutedEventArgs e)
	{
		Close();
	}

	private async void OnConfirmClick(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not RemoveResourceViewModel vm)
		{
			return;
		}

		// This handler does not close the window after the await.
		await vm.ExecuteAsync();
	}
}
