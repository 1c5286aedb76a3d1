using TaldeNo.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
namespace TaldeNo.Views;
public partial class PickupStopsListPage : ContentPage
{
	public PickupStopsListPage(PickupStopsListViewModel viewModel)
	{
		InitializeComponent();
		PickupStopsList.ItemTemplate = new DataTemplate(new cf { parentValues = new object[] { this }, _scope0 = NameScope.GetNameScope(this) }.LoadDataTemplate);
		// Set after InitializeComponent so XAML bindings resolve against this view model.
		BindingContext = viewModel;
	}

	/// <summary>
	/// What the row template's loader looks resources and names up in: the page's elements and
	/// name scopes.
	/// </summary>
	private sealed partial class cf
	{
		internal object[] parentValues;
		internal INameScope _scope348, _scope339, _scope154, _scope147, _scope146, _scope0;
	}
}
