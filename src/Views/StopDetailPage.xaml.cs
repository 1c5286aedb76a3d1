using TaldeNo.ViewModels;
using Microsoft.Maui.Controls;
using TaldeNo.Models;
using Prism.Navigation;
using Microsoft.Maui.Devices;
using Microsoft.Maui;
using Newtonsoft.Json;
using ZXing.Net.Maui;
using Plugin.Maui.Audio;
using TaldeNo.Services.Core;
using Mopups.Pages;
using Mopups.Services;
using Microsoft.Maui.Storage;
using TaldeNo.Services;
using Microsoft.Maui.ApplicationModel.Communication;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Platform;
using Microsoft.AppCenter.Analytics;

namespace TaldeNo.Views;

public partial class StopDetailPage : ContentPage
{
    public StopDetailPage()
    {
        InitializeComponent();
    }
}
