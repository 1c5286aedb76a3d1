using TaldeNo.ViewModels;
using Microsoft.Maui.Controls;
namespace TaldeNo.Views;
public partial class PickupStopsListPage : ContentPage
{
	public PickupStopsListPage(PickupStopsListPageViewModel viewModel)
	{
		InitializeComponent();
		// Set after InitializeComponent so XAML bindings resolve against this view model.
		BindingContext = viewModel;
	}
}
