/*
 * Returns the Android secure-settings ANDROID_ID for the app's context as the device's unique
 * number.
 */
using TaldeNo.Services;

namespace TaldeNo.Platforms.Android.Services
{
    public class DeviceInfoService : IDeviceInfoService
    {
        public string GetUniqueNumber()
        {
            return global::Android.Provider.Settings.Secure.GetString(global::Android.App.Application.Context.ContentResolver,
                                              global::Android.Provider.Settings.Secure.AndroidId);
        }
    }
}
