/*
 * Code-behind for a MAUI content page whose constructor only builds the layout declared in its
 * XAML.
 */
using TaldeNo.Services.Interface;
using TaldeNo.Services.Local;
using TaldeNo.ViewModels;
using ZXing.Net.Maui;

namespace TaldeNo.Views;

public partial class DeliveryUpdatePage : ContentPage
{
	public DeliveryUpdatePage()
	{
		InitializeComponent();
	}

	private sealed partial class bt
	{
		public bt()
		{
		}
	}
}
