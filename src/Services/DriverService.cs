/*
 * Talks to the backend for driver sign-in, activity logs and manifests, and keeps the signed-in
 * driver in secure storage and application state. Authenticate posts the credentials with device
 * info and settles the admin flag. It then stores the driver detail through SaveDriverDetail, and
 * after that writes a Base64 "number:password" header value to secure storage. Activity-log and
 * manifest calls build URLs by replacing placeholders in the static templates with App.APIEndPoint
 * and IDs, and serialize bodies with nulls omitted. Manifests are fetched online and written to
 * the "DriverManifests" cache, with a fallback to that cache when offline or when the request
 * throws. Most methods report exceptions through Crashes.TrackError and return null rather than
 * throwing.
 */
using TaldeNo.Extensions;
using TaldeNo.Interfaces;
using TaldeNo.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System.Text;


namespace TaldeNo.Services
{
    public class DriverService : IDriverService
    {
        /// <summary>
        /// Interpolated once when the type initializes, so the App.APIEndPoint value read at that
        /// moment is the one kept for every later call.
        /// </summary>
        private static string authenticateEndPoint = $"{App.APIEndPoint}/drivers/authenticate/";
        private static string driverActivityEndPoint = $"{App.APIEndPoint}/DriverActivityLog/";
        /// <summary>
        /// This template is filled per call, not at initialization: {0} becomes the driver number
        /// and {1} the API endpoint, through string Replace rather than string.Format.
        /// </summary>
        private static string driverActivityGetEndPoint = "{1}/DriverActivityLog/?driverNumber={0}";
        /// <summary>
        /// {0} is replaced by App.APIEndPoint at call time. GetDriverManifests appends a query
        /// string to it, and UpdateDriverManifestStatus appends "/" and the manifest Id.
        /// </summary>
        private static string driverManifestEndPoint = "{0}/manifest";
        /// <summary>
        /// Secure-storage key under which SaveDriverDetail writes, and GetDriverDetail reads, the
        /// JSON of the signed-in driver.
        /// </summary>
        private static string driverDetailKey = "driverDetail";

        public IApplicationStateService ApplicationStateService { get; }
        public IApiService ApiService { get; }
        public IConnectivityService ConnectivityService { get; }
        public ICacheService CacheService { get; }
        public DriverService(IApiService apiService, IApplicationStateService applicationStateService, IConnectivityService connectivityService, ICacheService cacheService)
        {
            ApiService = apiService;
            ApplicationStateService = applicationStateService;
            ConnectivityService = connectivityService;
            CacheService = cacheService;
        }
        /// <summary>
        /// Returns the backend's driver detail, or null when the post returns null or anything
        /// throws. The detail is saved before the auth header is written, so a failure in the
        /// header write leaves a saved detail while the method still returns null.
        /// </summary>
        public async Task<DriverDetail> Authenticate(string driverNumber, string password, bool isadminuser = false)
        {
            try
            {
                var body = new
                {
                    DriverNumber = driverNumber,
                    Pass = password,
                    AppVersion = AppInfo.VersionString,
                    OsVersion = DeviceInfo.VersionString,
                    PhoneManufacturer = DeviceInfo.Manufacturer,
                    PhoneModel = DeviceInfo.Model,
                    PhoneName = DeviceInfo.Name
                };

                DriverDetail driverDetail = await ApiService.PostAsync<DriverDetail>(authenticateEndPoint, body.ToStringContent(), false);
                if (driverDetail != null)
                {
                    // Whether or not the backend says this is an admin, if the user attempted to login as an admin user,
                    // we treat it as an admin.
                    if (isadminuser)
                    {
                        // When isadminuser is true, IsAdmin is forced to true whatever the backend
                        // sent.
                        driverDetail.IsAdmin = true;
                    }
                    else if (!driverDetail.IsAdmin.HasValue || driverDetail.IsAdmin.Value == false)
                    {
                        // Only reached when isadminuser is false: a null IsAdmin becomes false and
                        // a true from the backend is kept, so callers never see a null flag.
                        driverDetail.IsAdmin = false;
                    }
                    await SaveDriverDetail(driverDetail);

                    // Encoding.ASCII turns every character outside ASCII into '?', so the stored
                    // header value carries '?' for such characters in the number or password.
                    var authHeader = driverNumber + ":" + password;
                    await SecureStorage.SetAsync("APIAuthHeader", Convert.ToBase64String(Encoding.ASCII.GetBytes(authHeader)));

                    return driverDetail;
                }
                return null;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }

        }
        /// <summary>
        /// Returns the server's log for the driver, or null if the GET throws. A null driver number
        /// interpolates to an empty string, giving an empty driverNumber query value.
        /// </summary>
        public async Task<DriverActivityLog> GetDriverActivityLog(string driverNumber)
        {
            string.IsNullOrEmpty(driverNumber);

            try
            {
                // Example: driver number 123 yields
                // "{APIEndPoint}/DriverActivityLog/?driverNumber=123".
                string activityLogEndPoint = $"{driverActivityGetEndPoint}".Replace("{0}", $"{driverNumber}").Replace("{1}", $"{App.APIEndPoint}");
                return await ApiService.GetAsync<DriverActivityLog>($"{activityLogEndPoint}");
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }
        /// <summary>
        /// Changes the caller's object in place before serializing, so driverLog keeps the copied
        /// values after the call; returns the reply of ApiService.SendAsync or null on any
        /// exception.
        /// </summary>
        public async Task<DriverActivityLog> UpdateDriverActivityLog(DriverActivityLog driverLog)
        {
            try
            {
                // ActivityDatetime takes the existing LoginDatetime, and DevicePhoneNumber mirrors
                // PhoneNumber as InsertDriverActivityLog also does.
                driverLog.ActivityDatetime = driverLog.LoginDatetime;
                driverLog.DriverDetailId = driverLog.DriverDetailId;
                driverLog.DriverManifestId = driverLog.DriverManifestId;
                driverLog.DevicePhoneNumber = driverLog.PhoneNumber;
                // NullValueHandling.Ignore drops null properties from the JSON, so fields left
                // unset are omitted instead of being sent as null.
                var httpContent = new StringContent(JsonConvert.SerializeObject(driverLog,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    }), Encoding.UTF8, "application/json");

                // The driver number is appended to the path; a null DriverNumber leaves the URL at
                // the base DriverActivityLog path.
                return await ApiService.SendAsync<DriverActivityLog>($"{driverActivityEndPoint}{driverLog.DriverNumber}", httpContent);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }



        /// <summary>
        /// Posts a new DriverActivityLog built from chosen fields of detail, not detail itself.
        /// LoginDatetime and ActivityDatetime come from two separate GetCurrentDateTime calls, not
        /// from detail. Returns the created entry, or null on any exception.
        /// </summary>
        public async Task<DriverActivityLog> InsertDriverActivityLog(DriverActivityLog detail)
        {
            try
            {
                // Format the body according to what the backend expects. This excludes fields that the backend doesn't have
                // and that don't need to be provided, such as last_update!
                var body = new DriverActivityLog
                {
                    DriverNumber = detail.DriverNumber,
                    LoginDatetime = ApplicationStateService.GetCurrentDateTime(isConvertUnspecified: true),
                    GeoLong = detail.GeoLong,
                    GeoLat = detail.GeoLat,
                    IsActive = detail.IsActive,
                    PhoneNumber = detail.PhoneNumber,
                    ActivityType = detail.ActivityType,
                    EodNotes = detail.EodNotes,
                    RecordNote = detail.RecordNote,
                    AppVersion = detail.AppVersion,
                    OsVersion = detail.OsVersion,
                    PhoneManf = detail.PhoneManf,
                    PhoneModel = detail.PhoneModel,
                    PhoneName = detail.PhoneName,
                    ActivityDatetime = ApplicationStateService.GetCurrentDateTime(isConvertUnspecified: true),
                    DriverDetailId = detail.DriverDetailId,
                    DevicePhoneNumber = detail.PhoneNumber,
                    DriverManifestId = detail.DriverManifestId
                };

                // With nulls ignored, optional fields left unset on detail, such as EodNotes or
                // RecordNote, are absent from the posted JSON.
                var httpContent = new StringContent(JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore}), Encoding.UTF8, "application/json");

                // Include driver number in body
                return await ApiService.PostAsync<DriverActivityLog>($"{driverActivityEndPoint}", httpContent);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }

        }
        /// <summary>
        /// Returns null when nothing is stored under driverDetailKey, and otherwise the JSON
        /// written by SaveDriverDetail; exceptions from storage or deserialization reach the
        /// caller.
        /// </summary>
        public async Task<DriverDetail> GetDriverDetail()
        {
            string driverDetail = await SecureStorage.GetAsync(driverDetailKey);
            return driverDetail == null ? null : JsonConvert.DeserializeObject<DriverDetail>(driverDetail);
        }
        /// <summary>
        /// The in-memory SignedInDriverDetail is set before the storage write, so it holds the new
        /// driver even if that write then throws.
        /// </summary>
        public async Task SaveDriverDetail(DriverDetail driverDetail)
        {
            ApplicationStateService.SignedInDriverDetail = driverDetail;
            await SecureStorage.SetAsync(driverDetailKey, JsonConvert.SerializeObject(driverDetail));
        }

        /// <summary>
        /// Gets the list of manifests for the logged in driver
        /// </summary>
        /// <param name="driver_id"></param>
        /// <returns></returns>
        public async Task<List<DriverManifestDetail>> GetDriverManifests(int driver_id)
        {
            try
            {
                // Online, today's manifests are fetched, cached and returned; any exception there
                // falls back to GetCachedDriverManifests. The outer catch returns null only when
                // that fallback itself throws.
                if (ConnectivityService.IsOnline)
                {
                    try
                    {
                        // The sync time is recorded before the request, so it moves forward even
                        // when the request fails and cached data is returned.
                        ApplicationStateService.ManifestSyncDate = ApplicationStateService.GetCurrentDateTime(isConvertUnspecified: true);

                        // The date is the device's local date as month-day-year with two-digit
                        // month and day, for example "driver_id=7&date=" followed by that date.
                        var queryParams = $"driver_id={driver_id}&date={DateTime.Now.Date.ToString("MM-dd-yyyy")}";
                        string newEndPoint = $"{driverManifestEndPoint}".Replace("{0}", $"{App.APIEndPoint}") + "?" + queryParams;

                        List<DriverManifestDetail> manifestDetailList = await ApiService.GetAsync<List<DriverManifestDetail>>($"{newEndPoint}");

                        // The whole "DriverManifests" entry is replaced by a copy of the list, not
                        // merged. A null response makes the List constructor throw, which sends
                        // control to the cached fallback.
                        CacheService.SaveToCache<List<DriverManifestDetail>>("DriverManifests", new List<DriverManifestDetail>(manifestDetailList));

                        return manifestDetailList;
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                        return GetCachedDriverManifests(driver_id);
                    }
                }
                else return GetCachedDriverManifests(driver_id);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Keeps only cached manifests whose AssignedDriverId matches and writes that filtered list
        /// back, so other drivers' manifests leave the cache after this call. With no cache entry,
        /// an empty list is stored and returned.
        /// </summary>
        public List<DriverManifestDetail> GetCachedDriverManifests(int driver_id)
        {
            var driverManifests = CacheService.GetCacheByKey<List<DriverManifestDetail>>("DriverManifests")?.Where(d => d.AssignedDriverId == driver_id).ToList();
            if (driverManifests == null) driverManifests = new List<DriverManifestDetail>();
            CacheService.SaveToCache<List<DriverManifestDetail>>("DriverManifests", new List<DriverManifestDetail>(driverManifests));

            return driverManifests;
        }

        /// <summary>
        /// PUTs the whole manifest, nulls omitted, to "{APIEndPoint}/manifest/{Id}" and returns the
        /// server's reply, or null on any exception.
        /// </summary>
        public async Task<DriverManifestDetail> UpdateDriverManifestStatus(DriverManifestDetail manifestDetail)
        {
            try
            {
                var httpContent = new StringContent(JsonConvert.SerializeObject(manifestDetail,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    }), Encoding.UTF8, "application/json");

                string newDriverManifestEndPoint = $"{driverManifestEndPoint}".Replace("{0}", $"{App.APIEndPoint}") + "/" + manifestDetail.Id;
                return await ApiService.PutAsync<DriverManifestDetail>(newDriverManifestEndPoint, httpContent);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }
    }
}
