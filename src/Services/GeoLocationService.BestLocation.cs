/*
 * Asks the device once for its most precise position, waiting up to ten seconds. When location
 * services are off it quietly returns null. Any other failure is reported to App Center Crashes
 * and also returns null, so callers must handle a null location.
 */
using Microsoft.AppCenter.Crashes;

namespace TaldeNo.Services
{
    public partial class GeoLocationService : IGeoLocationService
    {
        public GeoLocationService()
        {
        }

        public async Task<Location> GetBestLocationAsync()
        {
            try
            {
               return await Geolocation.GetLocationAsync(GeoLocationRequest);
            }
            catch (FeatureNotEnabledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }

        private GeolocationRequest GeoLocationRequest => new(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10));
    }
}
