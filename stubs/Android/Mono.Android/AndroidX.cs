// Part of the Android stand-in: the AndroidX members the app calls.
using AndroidStandIn;

namespace AndroidX.Core.Content
{
    public static class FileProvider
    {
        /// <summary>
        /// A content URI for a file under the app's cache folder, which the app's file provider
        /// shares; Android refuses other files.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
        {
            if (authority != AndroidDevice.FileProviderAuthority)
                throw new ArgumentException($"Couldn't find meta-data for provider with authority {authority}");
            var cache = Path.GetFullPath(Microsoft.Maui.Storage.FileSystem.CacheDirectory) + Path.DirectorySeparatorChar;
            if (!file.AbsolutePath.StartsWith(cache, StringComparison.Ordinal))
                throw new ArgumentException($"Failed to find configured root that contains {file.AbsolutePath}");
            return Android.Net.Uri.Parse($"content://{authority}/cache/{file.AbsolutePath[cache.Length..].Replace(Path.DirectorySeparatorChar, '/')}");
        }
    }
}

namespace AndroidX.Core.App
{
    public sealed class NotificationManagerCompat
    {
        private NotificationManagerCompat()
        {
        }

        public static NotificationManagerCompat From(Android.Content.Context context) => new();

        /// <summary>
        /// Notifications are enabled on the stand-in device.
        /// </summary>
        public bool AreNotificationsEnabled() => true;
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }
}
