/*
 * Installs a downloaded APK on Android by handing a FileProvider content URI to the system package
 * installer through an ACTION_VIEW intent. Each method gets its context from MAUI's
 * Platform.CurrentActivity, so it needs an activity in the foreground. On API 30 and up, the app's
 * right to install packages is checked first. When that right is missing, the per-app settings
 * screen for unknown sources is opened. Below API 30 no check is made.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using Java.IO;
using Android.Net;
using AndroidX.Core.Content;
using static Android.App.ActivityManager;
using MobileStops = TaldeNo.Views.MobileStops;

namespace TaldeNo.Platforms.Android
{
    public static class ApkInstallHelper
    {
        /// <summary>
        /// Passed as the request code to StartActivityForResult for the settings screen, so a
        /// result delivered back to the activity can be told apart from other requests.
        /// </summary>
        private const int RequestInstallPermissionCode = 1001; // Unique request code

        public static void InstallApk(string filepath)
        {
            var context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 30) // Android 11+ (API 30+)
            {

                if (!context.PackageManager.CanRequestPackageInstalls())
                {
                    // Request unknown source installation permission
                    var permissionIntent = new global::Android.Content.Intent("android.settings.MANAGE_UNKNOWN_APP_SOURCES")
                        .SetData(global::Android.Net.Uri.Parse("package:" + context.PackageName))
                        .SetFlags(global::Android.Content.ActivityFlags.NewTask);

                    // This only launches the settings screen; the install intent below starts
                    // right after, without waiting for the user's choice.
                    context.StartActivityForResult(permissionIntent, RequestInstallPermissionCode);
                }
                Java.IO.File apkFile = new Java.IO.File(filepath);
                // The authority is the package name plus ".fileprovider" and must match a
                // FileProvider declared in the manifest; GetUriForFile throws if the file lies
                // outside the paths that provider shares.
                global::Android.Net.Uri apkUri = AndroidX.Core.Content.FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", apkFile);
                global::Android.Content.Intent installIntent = new global::Android.Content.Intent(Intent.ActionView);
                installIntent.SetDataAndType(apkUri, "application/vnd.android.package-archive");
                // GrantReadUriPermission lets the installer app open the content URI it receives,
                // since it cannot read this app's files directly.
                installIntent.SetFlags(global::Android.Content.ActivityFlags.GrantReadUriPermission | global::Android.Content.ActivityFlags.NewTask);
                context.StartActivity(installIntent);
                

            }
            else
            {

                // Android 10 or lower -> Direct installation
                Java.IO.File apkFile = new Java.IO.File(filepath);
                global::Android.Net.Uri apkUri = AndroidX.Core.Content.FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", apkFile);
                global::Android.Content.Intent installIntent = new global::Android.Content.Intent(Intent.ActionView);
                installIntent.SetDataAndType(apkUri, "application/vnd.android.package-archive");
                installIntent.SetFlags(global::Android.Content.ActivityFlags.GrantReadUriPermission | global::Android.Content.ActivityFlags.NewTask);
                context.StartActivity(installIntent);
            }
        }
        /// <summary>
        /// Below API 30 this reports true without asking the package manager.
        /// </summary>
        public static bool CheckInstallApkPermissions()
        {
            var context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 30) // Android 11+ (API 30+)
            {

                return context.PackageManager.CanRequestPackageInstalls();

            }
            return true;
        }
        /// <summary>
        /// Does nothing below API 30 or when installs are already allowed; the user's choice is
        /// neither awaited nor returned.
        /// </summary>
        public static void RequestInstallApkPermissions()
        {

            var context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 30) // Android 11+ (API 30+)
            {

                if (!context.PackageManager.CanRequestPackageInstalls())
                {
                    // Request unknown source installation permission
                    var permissionIntent = new global::Android.Content.Intent("android.settings.MANAGE_UNKNOWN_APP_SOURCES")
                        .SetData(global::Android.Net.Uri.Parse("package:" + context.PackageName))
                        .SetFlags(global::Android.Content.ActivityFlags.NewTask);

                    context.StartActivityForResult(permissionIntent, RequestInstallPermissionCode);
                }
                

            }
        }
    }
}
