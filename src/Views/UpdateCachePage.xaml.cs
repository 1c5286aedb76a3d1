/*
 * Page code-behind whose constructor only loads its XAML layout.
 */
using CommunityToolkit.Maui.Extensions;
using TaldeNo.ViewModels;
using Mopups.Services;

namespace TaldeNo.Views;

public partial class UpdateCachePage : ContentPage
{
	public UpdateCachePage()
	{
		// Builds the page from its XAML; named controls are null until this runs.
		InitializeComponent();
	}
}
