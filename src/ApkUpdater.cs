/*
 * Reads a JSON manifest from the update endpoint, compares its version with the installed app's
 * version, and when the manifest is newer downloads the named APK into the cache directory and
 * hands it to ApkInstallHelper for installing. CheckVersionForUpdate and GetLatestVersion read the
 * same manifest only to report on it. The permission methods pass straight through to
 * ApkInstallHelper.
 */
using Newtonsoft.Json;
using System;
using TaldeNo.Platforms.Android;

namespace TaldeNo
{
    public class ApkUpdater
    {
        private readonly string _versionInfoUrl = $"{App.ApkUpdateEndPoint}/mobile-apk/apk_info.json";
        /// <summary>
        /// The {0} placeholder is filled with the manifest's AppName by string.Format before the
        /// APK download.
        /// </summary>
        private readonly string _apkDownloadUrl = App.ApkUpdateEndPoint + "/mobile-apk/{0}";

        public async Task CheckAndUpdateAsync()
        {
            var client = new HttpClient();
            try
            {
                // The five-minute limit covers both the manifest request and the APK download,
                // since both use this client.
                client.Timeout = TimeSpan.FromMinutes(5);
                var response = await client.GetStringAsync(_versionInfoUrl);
                var versionInfo = JsonConvert.DeserializeObject<ApkDetails>(response);

                // Version compares component by component, so 1.10.0 counts as newer than 1.9.5. A
                // malformed string throws here, and with no catch the exception reaches the
                // caller.
                var newVersion = Version.Parse(versionInfo.VersionString);
                var currentVersion = Version.Parse(AppInfo.VersionString);

                if (newVersion > currentVersion)
                {
                        // Get APK path from cache
                        var cacheDirectory = Path.TrimEndingDirectorySeparator(
                            Path.GetFullPath(FileSystem.Current.CacheDirectory));
                        var apkPath = Path.GetFullPath(Path.Combine(
                            cacheDirectory,
                            versionInfo.AppName));

                        // A name such as "../x.apk" resolves outside the cache, so the method
                        // returns without downloading or installing anything.
                        if (!apkPath.StartsWith(cacheDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        {
                            return;
                        }

                        // A file already cached under this name is installed as is, without
                        // downloading it again.
                        if (!File.Exists(apkPath))
                        {
                            var apkBytes = await client.GetByteArrayAsync(
                                string.Format(_apkDownloadUrl, versionInfo.AppName));
                            await File.WriteAllBytesAsync(apkPath, apkBytes);

                            ApkInstallHelper.InstallApk(apkPath);
                        }else
                        {
                            ApkInstallHelper.InstallApk(apkPath);
                        }
                    
                    return;
                }
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Returns 0 when there is no newer version, 1 for an optional update and 2 for a mandatory
        /// one. Any failure, including network or parse errors, also yields 0.
        /// </summary>
        public async Task<int> CheckVersionForUpdate()
        {
            int updateState = 0;
            try
            {
                // Fetch latest version from server
                using var client = new HttpClient();
                var response = await client.GetStringAsync(_versionInfoUrl);
                var versionInfo = JsonConvert.DeserializeObject<ApkDetails>(response);

                // Convert versions to comparable values, component by component
                var newVersion = Version.Parse(versionInfo.VersionString);
                var currentVersion = Version.Parse(AppInfo.VersionString);

                if (newVersion > currentVersion)
                {
                    updateState = 1;
                    if (versionInfo.IsMandatory)
                    {
                        updateState = 2;
                    }
                }
                return updateState;
            }
            catch
            {
                return 0;
            }
        }

        public async Task<string> GetLatestVersion() 
        {
            var client = new HttpClient();
            try
            {
                var response = await client.GetStringAsync(_versionInfoUrl);
                var versionInfo = JsonConvert.DeserializeObject<ApkDetails>(response);
                // Network and JSON errors are not caught here and reach the caller.
                return versionInfo.VersionString;
            }
            finally
            {
                client?.Dispose();
            }
        }

        public bool CheckInstallApkPermissions()
        {
            // Call method to check if install apks permissions are granted
            return ApkInstallHelper.CheckInstallApkPermissions();
        }
        public void RequestInstallApkPermissions() 
        {
            // Call method to request install apks permissions
            ApkInstallHelper.RequestInstallApkPermissions();
        }

    }

    /// <summary>
    /// Newtonsoft.Json fills these properties from the manifest by matching property names.
    /// </summary>
    public class ApkDetails 
    {
        public string PackageName { get; set; }
        public string VersionString { get; set; }
        public bool IsMandatory { get; set; }
        public string AppName { get; set; }
    }
}
