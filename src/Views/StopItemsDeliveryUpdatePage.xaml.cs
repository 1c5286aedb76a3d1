using TaldeNo.ViewModels;
using TaldeNo.Views.Base;

namespace TaldeNo.Views;

public partial class StopItemsDeliveryUpdatePage : ContentPage
{
	/// <summary>
	/// Initializes a new instance of the <see cref="StopItemsDeliveryUpdatePage"/> class.
	/// </summary>
	public StopItemsDeliveryUpdatePage()
	{
		// Builds the XAML-declared visual tree; controls referenced by name are null until this
		// runs.
		InitializeComponent();
	}
}
