// Part of the Android stand-in: what Android sets up for an app before its code runs. One call,
// Install, gives the app its data folder (the sandbox that Android keeps per app), the UI thread's
// looper and clock, and the Essentials platform layer; tests and the start both use it.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace AndroidStandIn
{
    public static partial class AndroidDevice
    {
        private static ConnectivityStandIn _connectivity;

        /// <summary>
        /// The app's data folder: files/, cache/ and the stores of secure storage and preferences.
        /// </summary>
        public static string DataDirectory { get; private set; }

        public static HostDispatcher Dispatcher { get; private set; }

        public static HostClock Clock => Dispatcher.Clock;

        /// <summary>
        /// Wi-Fi on or off; a change raises Connectivity.ConnectivityChanged.
        /// </summary>
        public static bool IsNetworkOn
        {
            get => _connectivity.IsOn;
            set => _connectivity.IsOn = value;
        }

        /// <summary>
        /// Sets the device up for the app whose AndroidManifest.xml is given (package name, version,
        /// file provider; by default the one packaged beside the app), with its data kept in
        /// dataDirectory. The calling thread becomes the UI thread.
        /// </summary>
        public static void Install(string dataDirectory, string manifestPath = null)
        {
            manifestPath ??= Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            var packageName = "com.taldeno.dorvefen";
            var versionName = "1.0";
            DataDirectory = Directory.CreateDirectory(dataDirectory).FullName;
            var files = Directory.CreateDirectory(Path.Combine(DataDirectory, "files")).FullName;
            // Android keeps an app's local application data in its own files folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", files);

            Dispatcher = new HostDispatcher(new HostClock());
            DispatcherProvider.SetCurrent(Dispatcher);
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { (Func<bool>)(() => !Dispatcher.IsDispatchRequired), (Action<Action>)(a => Dispatcher.Dispatch(a)) });
            MonkeyCache.SQLite.Barrel.Clock = Dispatcher.Clock;

            InstallDevices(manifestPath, ref packageName, ref versionName);
            _connectivity = new ConnectivityStandIn();
            HttpClient.DefaultProxy = new NetworkRoute(_connectivity);
            Set(typeof(SecureStorage), "SetDefault", new SecureStorageStandIn(DataDirectory));
            Set(typeof(Preferences), "SetDefault", new PreferencesStandIn(DataDirectory));
            Set(typeof(Connectivity), "SetCurrent", _connectivity);
            Set(typeof(Geolocation), "SetDefault", new GeolocationStandIn(Dispatcher.Clock));
            Set(typeof(DeviceInfo), "SetCurrent", new DeviceInfoStandIn());
            Set(typeof(AppInfo), "SetCurrent", new AppInfoStandIn(packageName, versionName));
            Set(typeof(DeviceDisplay), "SetCurrent", new DeviceDisplayStandIn());
            Set(typeof(FileSystem), "SetCurrent", new FileSystemStandIn(DataDirectory));
        }

        private static void Set(Type facade, string setter, object implementation)
            => facade.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new[] { implementation });
    }
}
