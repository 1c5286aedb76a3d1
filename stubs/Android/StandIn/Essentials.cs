// Part of the Android stand-in: the platform side of MAUI Essentials that Android gives an app.
// Secure storage and preferences are kept in files under the app's data folder; the network, the
// GPS position and the device facts come from the stand-in's settings.
using System.Globalization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace AndroidStandIn
{
    /// <summary>
    /// A string dictionary saved as JSON in one file, written through on each change.
    /// </summary>
    internal sealed class FileStore(string path)
    {
        private readonly Dictionary<string, string> _values = File.Exists(path)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();

        public string Get(string key)
        {
            lock (_values) return _values.TryGetValue(key, out var value) ? value : null;
        }

        public void Set(string key, string value)
        {
            lock (_values)
            {
                if (value == null) _values.Remove(key); else _values[key] = value;
                File.WriteAllText(path, JsonConvert.SerializeObject(_values, Formatting.Indented));
            }
        }

        public void Clear(Func<string, bool> which)
        {
            lock (_values)
            {
                foreach (var key in _values.Keys.Where(which).ToList()) _values.Remove(key);
                File.WriteAllText(path, JsonConvert.SerializeObject(_values, Formatting.Indented));
            }
        }
    }

    /// <summary>
    /// Values are saved as plain JSON text in the data folder, unlike MAUI on Android, which keeps
    /// secure storage encrypted.
    /// </summary>
    internal sealed class SecureStorageStandIn(string folder) : ISecureStorage
    {
        private readonly FileStore _store = new(Path.Combine(folder, "secure_storage.json"));

        public Task<string> GetAsync(string key)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            return Task.FromResult(_store.Get(key));
        }

        public Task SetAsync(string key, string value)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            ArgumentNullException.ThrowIfNull(value);
            _store.Set(key, value);
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            var had = _store.Get(key) != null;
            _store.Set(key, null);
            return had;
        }

        public void RemoveAll() => _store.Clear(_ => true);
    }

    internal sealed class PreferencesStandIn(string folder) : IPreferences
    {
        private readonly FileStore _store = new(Path.Combine(folder, "shared_prefs.json"));

        private static string Key(string key, string sharedName) => $"{sharedName}|{key}";

        public bool ContainsKey(string key, string sharedName = null) => _store.Get(Key(key, sharedName)) != null;

        public void Remove(string key, string sharedName = null) => _store.Set(Key(key, sharedName), null);

        public void Clear(string sharedName = null) => _store.Clear(k => k.StartsWith($"{sharedName}|"));

        public void Set<T>(string key, T value, string sharedName = null)
            => _store.Set(Key(key, sharedName), value == null ? null
                : value is DateTime date ? date.ToBinary().ToString(CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture));

        public T Get<T>(string key, T defaultValue, string sharedName = null)
        {
            var text = _store.Get(Key(key, sharedName));
            if (text == null) return defaultValue;
            if (typeof(T) == typeof(DateTime)) return (T)(object)DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture));
            return (T)Convert.ChangeType(text, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }
    }

    internal sealed class ConnectivityStandIn : IConnectivity
    {
        private bool _isOn = true;

        public bool IsOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
            }
        }

        public IEnumerable<ConnectionProfile> ConnectionProfiles => _isOn ? new[] { ConnectionProfile.WiFi } : Array.Empty<ConnectionProfile>();

        public NetworkAccess NetworkAccess => _isOn ? NetworkAccess.Internet : NetworkAccess.None;

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }

    /// <summary>
    /// The device's route to the network: direct while Wi-Fi is on; with it off, every request of
    /// the app fails to connect, as on a phone with no network.
    /// </summary>
    internal sealed class NetworkRoute(ConnectivityStandIn connectivity) : System.Net.IWebProxy
    {
        private static readonly Uri Nowhere = new("http://127.0.0.1:1");

        public System.Net.ICredentials Credentials { get; set; }

        public Uri GetProxy(Uri destination) => Nowhere;

        public bool IsBypassed(Uri host) => connectivity.IsOn;
    }

    internal sealed class GeolocationStandIn(TimeProvider clock) : IGeolocation
    {
        /// <summary>
        /// "latitude,longitude" from ANDROID_GPS_POSITION, else a fixed position.
        /// </summary>
        private Location Position()
        {
            var parts = (Environment.GetEnvironmentVariable("ANDROID_GPS_POSITION") ?? "43.6532,-79.3832").Split(',');
            return new Location(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture), clock.GetUtcNow());
        }

        /// <summary>
        /// Always returns a position, whereas MAUI can return null when the device has no last
        /// known location.
        /// </summary>
        public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(Position());

        /// <summary>
        /// The request's accuracy and timeout and the cancellation token are ignored, and a
        /// position comes back at once. Because IsEnabled is always true,
        /// FeatureNotEnabledException is never thrown, unlike on a device with location turned off.
        /// </summary>
        public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Position());

        public bool IsListeningForeground => false;

        public bool IsEnabled => true;

        public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged { add { } remove { } }

        public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed { add { } remove { } }

        /// <summary>
        /// Foreground listening never starts in this stub and both events drop their handlers, so
        /// no location updates are ever raised.
        /// </summary>
        public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);

        public void StopListeningForeground() { }
    }

    internal sealed class DeviceInfoStandIn : IDeviceInfo
    {
        public string Model => "Pixel 7";
        public string Manufacturer => "Google";
        public string Name => "Android stand-in";
        public string VersionString => "14";
        public Version Version => new(14, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    internal sealed class AppInfoStandIn(string packageName, string versionName) : IAppInfo
    {
        public string PackageName => packageName;
        public string Name => "DORVEFEN 8";
        public string VersionString => versionName;
        public Version Version => Version.Parse(versionName);
        public string BuildString => versionName.Replace(".", "");
        /// <summary>
        /// Prints a line instead of opening the system settings screen as MAUI does.
        /// </summary>
        public void ShowSettingsUI() => Console.WriteLine("[android] the app's settings screen opens");
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    internal sealed class DeviceDisplayStandIn : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        /// <summary>
        /// The display is fixed, and KeepScreenOn is only stored; it does not affect any screen.
        /// </summary>
        public DisplayInfo MainDisplayInfo => new(1080, 2400, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
        public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
    }

    internal sealed class FileSystemStandIn(string dataDirectory) : IFileSystem
    {
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dataDirectory, "cache")).FullName;

        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(dataDirectory, "files")).FullName;

        /// <summary>
        /// The app's packaged assets lie in "assets" beside the app's assembly, as an APK's do.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename)
            => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "assets", filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename)
            => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, "assets", filename)));
    }
}
