/*
 * Code-behind for a Grid view whose constructor only loads its XAML-declared layout.
 */
using CommunityToolkit.Maui.Animations;
using Telerik.Maui.Controls;

namespace TaldeNo.Views.Shared;

public partial class DriverMessagesPopup : Grid
{
	public DriverMessagesPopup()
	{
		InitializeComponent();
    }
}
