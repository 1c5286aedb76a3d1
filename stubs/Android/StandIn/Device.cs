// Part of the Android stand-in: the device's own parts that the host drives — the dialog the
// app's alerts show in, the activities the app starts, the paired Bluetooth scanner, the camera
// and gallery — and the patches for the few Essentials calls whose net10.0 build gives no other
// way in (permissions, file picker types, reading a picked file, PlatformImage's save).
using System.Reflection;
using Android.Bluetooth;
using Android.Content;
using Android.Runtime;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace AndroidStandIn
{
    /// <summary>
    /// An open alert, action sheet or prompt, waiting for the user's answer.
    /// </summary>
    public sealed class DeviceDialog(string title, string message, string[] buttons, bool isPrompt)
    {
        internal TaskCompletionSource<string> Answer { get; } = new();

        public string Title => title;

        public string Message => message;

        public IReadOnlyList<string> Buttons => buttons;

        public bool IsPrompt => isPrompt;
    }

    public static partial class AndroidDevice
    {
        private static readonly List<DeviceDialog> OpenDialogs = new();

        /// <summary>
        /// Open dialogs, oldest first; the first is the one on screen.
        /// </summary>
        public static IReadOnlyList<DeviceDialog> Dialogs
        {
            get { lock (OpenDialogs) return OpenDialogs.ToList(); }
        }

        /// <summary>
        /// Every activity the app has started, oldest first.
        /// </summary>
        public static List<Intent> StartedActivities { get; } = new();

        public static string AndroidId { get; private set; }

        public static string FileProviderAuthority { get; private set; }

        /// <summary>
        /// The one paired Bluetooth scanner (ANDROID_BT_SCANNER names it).
        /// </summary>
        public static BluetoothDevice Scanner { get; } = new(Environment.GetEnvironmentVariable("ANDROID_BT_SCANNER") ?? "CS4070 Barcode Scanner");

        internal static Task<string> ShowDialog(string title, string message, string[] buttons, bool prompt = false)
        {
            var dialog = new DeviceDialog(title, message, buttons, prompt);
            lock (OpenDialogs) OpenDialogs.Add(dialog);
            return dialog.Answer.Task;
        }

        /// <summary>
        /// Answers the dialog on screen: a button's text, or a prompt's input.
        /// </summary>
        public static void Answer(string text)
        {
            DeviceDialog dialog;
            lock (OpenDialogs) dialog = OpenDialogs.FirstOrDefault();
            if (dialog == null)
                throw new InvalidOperationException("No dialog is open.");
            var answer = dialog.IsPrompt && !dialog.Buttons.Contains(text) ? text
                : dialog.Buttons.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase))
                  ?? throw new ArgumentException($"The dialog has no button '{text}'.");
            lock (OpenDialogs) OpenDialogs.Remove(dialog);
            dialog.Answer.SetResult(answer);
        }

        internal static void Start(Intent intent)
        {
            lock (StartedActivities) StartedActivities.Add(intent);
            Console.WriteLine($"[android] activity started: {intent}");
        }

        /// <summary>
        /// The paired scanner reads a code; false when no app has it connected.
        /// </summary>
        public static bool ScannerReads(string code) => Scanner.Read(code);

        /// <summary>
        /// Starts the app's Application class, as Android does when the app's process starts.
        /// </summary>
        public static TApplication StartApplication<TApplication>() where TApplication : Android.App.Application
        {
            var application = (TApplication)Activator.CreateInstance(typeof(TApplication), IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
            return application;
        }

        /// <summary>
        /// Brings up an activity, as Android does for the launcher activity.
        /// </summary>
        public static TActivity Launch<TActivity>() where TActivity : Android.App.Activity, new()
        {
            var activity = new TActivity();
            activity.Launch();
            return activity;
        }

        private static void InstallDevices(string manifestPath, ref string packageName, ref string versionName)
        {
            if (manifestPath != null && File.Exists(manifestPath))
            {
                var manifest = System.Xml.Linq.XDocument.Load(manifestPath).Root!;
                System.Xml.Linq.XNamespace android = "http://schemas.android.com/apk/res/android";
                packageName = (string)manifest.Attribute("package") ?? packageName;
                versionName = (string)manifest.Attribute(android + "versionName") ?? versionName;
                FileProviderAuthority = manifest.Descendants("provider").Select(p => (string)p.Attribute(android + "authorities")).FirstOrDefault();
            }
            var idFile = Path.Combine(DataDirectory, "android_id");
            if (!File.Exists(idFile))
                File.WriteAllText(idFile, Convert.ToHexString(Guid.NewGuid().ToByteArray())[..16].ToLowerInvariant());
            AndroidId = File.ReadAllText(idFile);
            lock (OpenDialogs) OpenDialogs.Clear();
            Scanner.Connected = null;
            lock (StartedActivities) StartedActivities.Clear();
            Set(typeof(MediaPicker), "SetDefault", new CameraStandIn());
            Set(typeof(FilePicker), "SetDefault", new CameraStandIn());
            Patch();
        }

        private static bool _patched;

        private static void Patch()
        {
            if (_patched) return;
            _patched = true;
            var harmony = new Harmony("android.standin");
            var granted = new HarmonyMethod(typeof(AndroidDevice), nameof(Granted));
            harmony.Patch(AccessTools.Method(typeof(Permissions.BasePlatformPermission), nameof(Permissions.BasePlatformPermission.CheckStatusAsync)), granted);
            harmony.Patch(AccessTools.Method(typeof(Permissions.BasePlatformPermission), nameof(Permissions.BasePlatformPermission.RequestAsync)), granted);
            foreach (var name in new[] { "PlatformImageFileType", "PlatformPngFileType", "PlatformJpegFileType", "PlatformVideoFileType", "PlatformPdfFileType" })
                harmony.Patch(AccessTools.Method(typeof(FilePickerFileType), name), new HarmonyMethod(typeof(AndroidDevice), nameof(AnyFileType)));
            harmony.Patch(AccessTools.Method(typeof(PlatformImage), nameof(PlatformImage.Save)), new HarmonyMethod(typeof(AndroidDevice), nameof(SaveAsIs)));
            harmony.Patch(AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"), new HarmonyMethod(typeof(AndroidDevice), nameof(OpenFromPath)));
        }

        /// <summary>
        /// A photo taken or picked is read from the file the camera or gallery left.
        /// </summary>
        private static bool OpenFromPath(FileBase __instance, ref Task<Stream> __result)
        {
            __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
            return false;
        }

        /// <summary>
        /// The app is granted every permission it asks for.
        /// </summary>
        private static bool Granted(ref Task<PermissionStatus> __result)
        {
            __result = Task.FromResult(PermissionStatus.Granted);
            return false;
        }

        private static bool AnyFileType(ref FilePickerFileType __result)
        {
            __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> { [DevicePlatform.Android] = new[] { "*/*" } });
            return false;
        }

        /// <summary>
        /// Android re-encodes the picture; the stand-in's photos are blank, so they are kept as
        /// they are.
        /// </summary>
        private static bool SaveAsIs(PlatformImage __instance, Stream stream)
        {
            stream.Write(__instance.Bytes);
            return false;
        }
    }

    /// <summary>
    /// The camera and the gallery: each picture taken or picked is a blank photo.
    /// </summary>
    internal sealed class CameraStandIn : IMediaPicker, IFilePicker
    {
        private static readonly byte[] BlankJpeg = Convert.FromBase64String(
            "/9j/4AAQSkZJRgABAQEASABIAAD/2wBDAP//////////////////////////////////////////////////////////////////////////////////////wgALCAABAAEBAREA/8QAFBABAAAAAAAAAAAAAAAAAAAAAP/aAAgBAQABPxA=");

        private static FileResult Blank(string name)
        {
            var path = Path.Combine(FileSystem.CacheDirectory, string.IsNullOrEmpty(name) ? $"{DateTime.Now.Ticks}.jpg" : name);
            File.WriteAllBytes(path, BlankJpeg);
            Console.WriteLine($"[camera] picture {Path.GetFileName(path)}");
            return new FileResult(path);
        }

        public bool IsCaptureSupported => true;

        public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) => Task.FromResult(Blank(options?.Title));

        public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => Task.FromResult(Blank(null));

        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult> { Blank(null) });

        public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);

        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult>());

        public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);

        public Task<FileResult> PickAsync(PickOptions options = null) => Task.FromResult(Blank(null));

        public Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null) => Task.FromResult<IEnumerable<FileResult>>(new[] { Blank(null) });
    }
}
