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
            if (await Geolocation.Default.GetLocationAsync(new GeolocationRequest(CommonConstantStore.Default.GPSAccuracyLevel, TimeSpan.FromSeconds(60))) is not Location loc)
            {
                // A last known position is used as-is, even though it may be stale, instead of
                // polling again.
                if (await Geolocation.Default.GetLastKnownLocationAsync() is not Location loc1)
                {
                    try
                    {
                        GeolocationAccuracy accuracyUsed = GeolocationAccuracy.Medium;
                        bool isTakingLongerTime = false;
                        // Start the fallback polling at Medium accuracy with a 2 second timeout
                        // per request.
                        var locatorTask = Geolocation.Default.GetLocationAsync(new GeolocationRequest(accuracyUsed, TimeSpan.FromSeconds(2)));
                        // The loop ends only when locatorTask is set to null. None of the tasks
                        // started here is awaited and no result is read from them, so this stage
                        // always returns the null location.
                        while (locatorTask != null)
                        {
                            // Once the loop reaches Lowest, or a request has been marked slow,
                            // polling stops on the next pass.
                            if (isTakingLongerTime || accuracyUsed == GeolocationAccuracy.Lowest)
                            {
                                //the lowest accuracy didn't give a 'last known available' location
                                var status = locatorTask.Status;
                                locatorTask = null;
                                accuracyUsed = GeolocationAccuracy.Lowest;
                            }
                            //Failed means failed due to service failure like, no internet, no GPS etc.
                            //Canceled means, failed to cancel the service, not that the service is cancelled.
                            //probable reason for cancel failure could be that the service is already cancalled or in cancel (running) status.
                            if ((locatorTask?.IsCompleted ?? false) || (locatorTask?.IsFaulted ?? false) || (locatorTask?.IsCanceled ?? false))
                            {
                                locatorTask = null;
                            }
                            else
                            {
                                // Lower the requested accuracy by one enum level on each
                                // unfinished pass until Lowest is reached.
                                if (accuracyUsed != GeolocationAccuracy.Lowest)
                                {
                                    accuracyUsed--; //reduce by 1 level
                                    isTakingLongerTime = false;
                                }
                                // Thread.Sleep blocks the calling thread for 2 seconds on every
                                // pass. If this runs on the UI thread, the screen freezes while
                                // polling.
                                Thread.Sleep(TimeSpan.FromSeconds(2));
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
                else return loc1; //no need for more iterations
            }
            else return loc; //no need for more iterations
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
