using TaldeNo.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
namespace TaldeNo.Views;
public partial class PickupStopsListPage : ContentPage
{
	public PickupStopsListPage(PickupStopsListViewModel viewModel)
	{
		InitializeComponent();
		PickupStopsList.ItemTemplate = new DataTemplate(new StopItemTemplateLoader { parentValues = new object[] { this }, pageScope = NameScope.GetNameScope(this) }.LoadDataTemplate);
		// Set after InitializeComponent so XAML bindings resolve against this view model.
		BindingContext = viewModel;
	}

	/// <summary>
	/// What the row template loader looks resources and names up in: the page's elements and
	/// name scope.
	/// </summary>
	private sealed partial class StopItemTemplateLoader
	{
		internal object[] parentValues;
		internal INameScope pageScope;
	}
}
