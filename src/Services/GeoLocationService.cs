using TaldeNo.Common;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Devices.Sensors;

namespace TaldeNo.Services;
/// <summary>
/// Resolves a device position in three stages: a fresh fix at the configured accuracy, then the
/// last known position, then a polling loop that steps accuracy down. Returns null when every stage
/// fails; callers must handle a null location.
/// </summary>
public partial class GeoLocationService : IGeoLocationService
{
    public async Task<Location> GetLocationAsync()
    {
        Location location = null;
        try
        {
            // The first request may wait up to 60 seconds before falling through to the cached
            // position.
            if (await Geolocation.Default.GetLocationAsync(new GeolocationRequest(CommonConstantStore.Default.GPSAccuracyLevel, TimeSpan.FromSeconds(60))) is not Location freshLocation)
            {
                // A last known position is used as-is, even though it may be stale, instead of
                // polling again.
                if (await Geolocation.Default.GetLastKnownLocationAsync() is not Location lastKnownLocation)
                {
                    try
                    {
                        GeolocationAccuracy accuracyUsed = GeolocationAccuracy.Medium;
                        bool isTakingLongerTime = false;
                        // Start the fallback polling at Medium accuracy with a 2 second timeout
                        // per request.
                        var locatorTask = Geolocation.Default.GetLocationAsync(new GeolocationRequest(accuracyUsed, TimeSpan.FromSeconds(2)));
                        // Each request is awaited (it ends within its own timeout) and its
                        // location read; the loop ends once one gives a location or Lowest has
                        // been tried.
                        while (locatorTask != null)
                        {
                            location = await locatorTask;
                            // Once the loop reaches Lowest, or a request has been marked slow,
                            // polling stops on the next pass.
                            if (isTakingLongerTime || accuracyUsed == GeolocationAccuracy.Lowest)
                            {
                                //the lowest accuracy didn't give a 'last known available' location
                                locatorTask = null;
                                accuracyUsed = GeolocationAccuracy.Lowest;
                            }
                            // A failed or canceled request throws from the await above and ends
                            // this stage through the catch below.
                            if (location != null || locatorTask == null)
                            {
                                locatorTask = null;
                            }
                            else
                            {
                                // Lower the requested accuracy by one enum level on each
                                // pass without a location until Lowest is reached.
                                if (accuracyUsed != GeolocationAccuracy.Lowest)
                                {
                                    accuracyUsed--; //reduce by 1 level
                                    isTakingLongerTime = false;
                                }
                                await Task.Delay(TimeSpan.FromSeconds(2));
                                locatorTask = Geolocation.Default.GetLocationAsync(new GeolocationRequest(accuracyUsed, TimeSpan.FromSeconds(2)));
                            }
                            // Accuracy equals Medium again only if the decrement did not happen,
                            // which marks the request as slow for the next pass.
                            if (accuracyUsed == GeolocationAccuracy.Medium)
                            {
                                isTakingLongerTime = true;
                            }
                        }
                        return location;
                    }
                    catch (Exception ex)
                    {
                        // Rethrowing with "throw ex" resets the stack trace. The outer catch then
                        // records it and null is returned.
                        throw ex;
                    }
                }
                else return lastKnownLocation; //no need for more iterations
            }
            else return freshLocation; //no need for more iterations
        }
        catch (Exception ex)
        {
            // Errors are only logged, so callers never see an exception from this method, only a
            // null location.
            Crashes.TrackError(ex);
        }
        return location;
    }
}
