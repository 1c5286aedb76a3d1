/*
 * Hosts the MAUI app as the Android launcher activity, and handles the listed configuration
 * changes in place instead of recreating the activity.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using TaldeNo.Models;
using TaldeNo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace TaldeNo;


[Activity(
    Label = "DORVEFEN 8", 
    Theme = "@style/Maui.SplashTheme", 
    MainLauncher = true,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density | ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden,
    WindowSoftInputMode = Android.Views.SoftInput.AdjustPan, NoHistory = false)]


public class MainActivity : MauiAppCompatActivity
    {
    /// <summary>
    /// The base is not called, so a hardware Back press is consumed here and the default back
    /// handling never runs.
    /// </summary>
    public override void OnBackPressed()
    {
    }



    protected override void OnPause()
    {
        base.OnPause();
    }

    protected override void OnResume()
    {
        base.OnResume();
    }

    public override void OnUserInteraction()
    {
        base.OnUserInteraction();
    }
}
