// Part of the Android stand-in: the Mono.Android members (Android.App, .Content, .OS, .Provider,
// .Net, .Views, .Runtime) the app's own Android code calls, working on the stand-in device.
using AndroidStandIn;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
        NewTask = 268435456,
    }

    public class ContentResolver
    {
    }

    public class Context
    {
        public string PackageName => Microsoft.Maui.ApplicationModel.AppInfo.PackageName;

        public PM.PackageManager PackageManager { get; } = new();

        public ContentResolver ContentResolver { get; } = new();

        /// <summary>
        /// Android hands the intent to the activity that handles it; the stand-in records it.
        /// </summary>
        public virtual void StartActivity(Intent intent) => AndroidDevice.Start(intent);
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action) => Action = action;

        public string Action { get; }

        public Net.Uri Data { get; private set; }

        public string Type { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public Intent SetData(Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent SetDataAndType(Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public override string ToString() => $"{Action} {Data} {Type} [{Flags}]".Trim();
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Keyboard = 16,
        KeyboardHidden = 32,
        Orientation = 128,
        ScreenLayout = 256,
        UiMode = 512,
        ScreenSize = 1024,
        SmallestScreenSize = 2048,
        Density = 4096,
    }

    public class PackageManager
    {
        /// <summary>
        /// The stand-in device allows the app to install packages.
        /// </summary>
        public bool CanRequestPackageInstalls() => true;
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.OS;

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Views.SoftInput WindowSoftInputMode { get; set; }
        public bool NoHistory { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    public class Application : Context
    {
        /// <summary>
        /// The running application's context.
        /// </summary>
        public static Context Context { get; protected set; }

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        /// <summary>
        /// What Android does when it brings the activity up.
        /// </summary>
        internal void Launch()
        {
            OnCreate(null);
            OnStart();
            OnResume();
        }

        public virtual void OnBackPressed()
        {
        }

        public virtual void OnUserInteraction()
        {
        }

        /// <summary>
        /// The request code is dropped and no result ever comes back, so OnActivityResult handlers
        /// never run here. Android, by contrast, returns the started activity's result to the
        /// caller.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode) => StartActivity(intent);

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnStop()
        {
        }
    }

    public class ActivityManager
    {
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public enum BuildVersionCodes
    {
        UpsideDownCake = 34,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always reports API level 34, whereas Android reports the running device's level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>
            /// Only android_id has a value in this stub; any other setting name gives null, where
            /// Android returns that setting's stored value.
            /// </summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name)
                => name == AndroidId ? AndroidDevice.AndroidId : null;
        }
    }
}

namespace Android.Net
{
    public sealed class Uri
    {
        private readonly string _text;

        private Uri(string text) => _text = text;

        public static Uri Parse(string uriString) => new(uriString);

        public override string ToString() => _text;
    }
}

namespace Android.Views
{
    public enum SoftInput
    {
        AdjustPan = 32,
    }
}

namespace Android.Widget
{
    public class Toast
    {
    }
}

namespace Android.Hardware.Biometrics
{
    public class BiometricManager
    {
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>
    /// Base of the app's generated Resource class.
    /// </summary>
    public class ResourceConstant
    {
    }
}
