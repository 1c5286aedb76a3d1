using TaldeNo.Enums;
using TaldeNo.Models;
using TaldeNo.Services;
using TaldeNo.UserControls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using ZXing.Net.Maui;
using Telerik.Maui.Controls.Compatibility;

namespace TaldeNo.Views;

public partial class PickupUpdatePage : ContentPage
{
}
