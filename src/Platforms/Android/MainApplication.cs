using Android.App;
using Android.Runtime;

namespace TaldeNo;

/// <summary>
/// The Android application; it builds the MAUI app when the app's process starts.
/// </summary>
[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
