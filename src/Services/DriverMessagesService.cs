/*
 * Sends driver messages, unknown freight issues and their images to the API, queuing failed sends
 * in the local cache for a later upload. Write methods share one pattern: check connectivity,
 * inline or upload image bytes read from each image's local PathName, serialize with Json.NET and
 * call ApiService; a null result, offline state or exception falls back to a CacheService list
 * under a fixed key. Read methods return null on failure, except the status lookup, which serves a
 * cached copy. URLs come from format strings whose unused placeholders are filled with empty
 * strings.
 */
using TaldeNo.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System.Text;

namespace TaldeNo.Services
{
    public class DriverMessagesService : IDriverMessagesService
    {
        public DriverMessagesService(IApiService apiService, ICacheService cacheService, IConnectivityService connectivityService)
        {
            ApiService = apiService;
            CacheService = cacheService;
            ConnectivityService = connectivityService;
        }

        /// <summary>
        /// Placeholders are {0} driver id, {1} message id path segment, {2} date. All empties give
        /// "/drivermessages/?driverId=&amp;messagedate=" for POST; id 42 gives
        /// "/drivermessages/42?driverId=&amp;messagedate=" for PUT.
        /// </summary>
        private string driverMessageApipoint = App.APIEndPoint + "/drivermessages/{1}?driverId={0}&messagedate={2}";
        private string driverMessageImageApiEndPoint = App.APIEndPoint + "/drivermessages/drivermessageimage";
        /// <summary>
        /// Same layout as the message URL: {0} driver id, {1} issue id segment, {2} status.
        /// </summary>
        private string unknownFreightIssueApiEndPoint = App.APIEndPoint + "/freightissue/{1}?driver_Id={0}&status={2}";
        private string unknownFreightIssueImageApiEndPoint = App.APIEndPoint + "/freightissue/unknownfreightimage";
        private string unknownFreightIssueStatusApiEndPoint = App.APIEndPoint + "/freightissue/status";
        /// <summary>
        /// Unlike the others, the API base is supplied at format time as {0}, with {1} carrying the
        /// whole path and query suffix built in DeletePiece.
        /// </summary>
        private string deleteUnknownFreightIssueScanApiEndPoint = "{0}/freightissue{1}";

        public IApiService ApiService { get; }
        public ICacheService CacheService { get; }
        public IConnectivityService ConnectivityService { get; }



        /// <summary>
        /// Returns the server's copy on a successful POST; when offline or the POST returns null it
        /// queues the original under DriverMessageDetailToSend and returns it unchanged. With
        /// updateCache false, or if queuing fails, it throws. That throw is caught below, so a
        /// failed queue attempt is logged and tried once more before the final exception reaches
        /// the caller.
        /// </summary>
        public async Task<DriverMessageDetail> AddDriverMessage(DriverMessageDetail driverMessageDetail, bool updateCache = true)
        {
            try
            {
                if (ConnectivityService.CheckConnectivity())
                {
                    if (driverMessageDetail.DriverMessageImages != null)
                    {
                        // Images go inline: each entry's bytes are read from its local PathName
                        // and Filename is blanked; a missing file throws and sends the message
                        // down the cache path.
                        foreach (DriverMessageImages messageImage in driverMessageDetail.DriverMessageImages)
                        {
                            messageImage.Filename = "";
                            messageImage.ImageByte = File.ReadAllBytes(messageImage.PathName);
                            messageImage.DriverNumber = messageImage.DriverNumber;
                            messageImage.DriverMessageDetailId = messageImage.DriverMessageDetailId;
                        }
                    }
                    // ReferenceLoopHandling.Ignore makes Json.NET skip self-referencing loops
                    // instead of throwing.
                    var content = new StringContent(JsonConvert.SerializeObject(driverMessageDetail, new JsonSerializerSettings() { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore }), Encoding.UTF8, "application/json");
                    var results = await ApiService.PostAsync<DriverMessageDetail>(string.Format(driverMessageApipoint, "", "", ""), content, true);
                    if (results != null)
                        return results;
                }
                if (updateCache && AddToDriverMessageDetailCache(driverMessageDetail))
                {
                    return driverMessageDetail;
                }
                throw new Exception("Upload Failed and Saving to Cache Failed");
            }
            catch (Exception ex)
            {
                // Errors are tracked so we can see if there is something wrong with caching
                Crashes.TrackError(ex);
                if (updateCache && AddToDriverMessageDetailCache(driverMessageDetail))
                {
                    return driverMessageDetail;
                }
                throw new Exception("Upload Failed and Saving to Cache Failed");
            }
        }

        public bool AddToDriverMessageDetailCache(DriverMessageDetail driverMessageDetail)
        {
            return CacheService.AddToCachedList("DriverMessageDetailToSend", driverMessageDetail);
        }

        /// <summary>
        /// Fetches today's messages by formatting the local date as MM-dd-yyyy into the query; any
        /// failure yields null, with no cache fallback and no error tracking.
        /// </summary>
        public async Task<List<DriverMessageDetail>> GetDriverMessageList(int driverId)
        {
            try
            {
                return await ApiService.GetAsync<List<DriverMessageDetail>>(string.Format(driverMessageApipoint, driverId, "", DateTime.Now.Date.ToString("MM-dd-yyyy")), true);
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Sends a PUT to the message's id URL and returns the server copy. Every other outcome
        /// returns null whether or not the update was queued under DriverMessageUpdateToSend, and
        /// the queue result is ignored, so callers cannot tell a queued update from a dropped one.
        /// Exceptions are swallowed without tracking.
        /// </summary>
        public async Task<DriverMessageDetail> UpdateDriverMessageStatus(DriverMessageDetail driverMessageDetail, bool updateCache = true)
        {
            try
            {
                if (ConnectivityService.CheckConnectivity())
                {
                    var content = new StringContent(JsonConvert.SerializeObject(driverMessageDetail, new JsonSerializerSettings() { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore }), Encoding.UTF8, "application/json");
                    var results = await ApiService.PutAsync<DriverMessageDetail>(string.Format(driverMessageApipoint, "", driverMessageDetail.Id, ""), content, true);
                    if (results != null)
                        return results;
                }
                if (updateCache)
                {
                    AddToDriverMessageUpdateCache(driverMessageDetail);
                    return null;
                }
                return null;
            }
            catch
            {
                if (updateCache)
                {
                    AddToDriverMessageUpdateCache(driverMessageDetail);
                    return null;
                }
                return null;
            }
        }

        public bool AddToDriverMessageUpdateCache(DriverMessageDetail driverMessageDetail)
        {
            return CacheService.AddToCachedList("DriverMessageUpdateToSend", driverMessageDetail);
        }

        /// <summary>
        /// Uploads one image on its own; a null or empty PathName returns null at once. The posted
        /// object is a fresh copy holding only the file bytes, driver number and detail id, and
        /// NullValueHandling.Ignore leaves null fields out of the JSON. Failures are logged and
        /// return null; nothing is cached.
        /// </summary>
        public async Task<DriverMessageImages> AddDriverMessageImage(DriverMessageImages messageImage, bool updateCache = true)
        {
            if (string.IsNullOrEmpty(messageImage.PathName))
            {
                return null;
            }
            if (!string.IsNullOrEmpty(messageImage.PathName))
            {
                try
                {
                    var inputImage = new DriverMessageImages
                    {
                        Filename = "",
                        ImageByte = File.ReadAllBytes(messageImage.PathName),
                        DriverNumber = messageImage.DriverNumber,
                        DriverMessageDetailId = messageImage.DriverMessageDetailId
                    };
                    var content = new StringContent(JsonConvert.SerializeObject(inputImage, new JsonSerializerSettings() { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore, NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");
                    return await ApiService.PostAsync<DriverMessageImages>(driverMessageImageApiEndPoint ?? "", content, true);
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                    return null;
                }

            }

            return null;


        }


        /// <summary>
        /// When the event-driven IsOnline flag is set, it fetches the status list, stores it for a
        /// day under UnknownFreightStatus and returns it; a null response is returned but not
        /// stored, since SaveToCache skips nulls. Offline or on error it returns the cached list if
        /// still unexpired, otherwise null.
        /// </summary>
        public async Task<List<UnknownFreightStatusLookup>> GetUnknownFreightIssueStatus()
        {
            try
            {
                if (ConnectivityService.IsOnline)
                {
                    var statusList = await ApiService.GetAsync<List<UnknownFreightStatusLookup>>(unknownFreightIssueStatusApiEndPoint, true);
                    CacheService.SaveToCache("UnknownFreightStatus", statusList);

                    return statusList;
                }

                if (CacheService.CacheAvailable("UnknownFreightStatus"))
                {
                    return CacheService.GetCacheByKey<List<UnknownFreightStatusLookup>>("UnknownFreightStatus");
                }


                return null;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                if (CacheService.CacheAvailable("UnknownFreightStatus"))
                {
                    return CacheService.GetCacheByKey<List<UnknownFreightStatusLookup>>("UnknownFreightStatus");
                }


                return null;
            }
        }

        /// <summary>
        /// Fills {0} with the driver id and {2} with the status code, leaving the id segment empty;
        /// any failure yields null.
        /// </summary>
        public async Task<List<UnknownFreightIssue>> GetUnknownFreightIssueList(int driver_id, int status)
        {
            try
            {
                return await ApiService.GetAsync<List<UnknownFreightIssue>>(string.Format(unknownFreightIssueApiEndPoint, driver_id, "", status), true);
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Returns the server copy after a successful PUT; otherwise it queues the issue under
        /// UnknownFreightIssueUpdateToSend when updateCache is set and returns null either way,
        /// ignoring the queue result.
        /// </summary>
        public async Task<UnknownFreightIssue> UpdateUnknownFreightIssueStatus(UnknownFreightIssue unknownFreightIssue, bool updateCache = true)
        {
            try
            {
                if (ConnectivityService.CheckConnectivity())
                {
                    if (unknownFreightIssue.UnknownFreightImage != null)
                    {
                        // Each image with a PathName is uploaded separately through
                        // AddUnknownFreightIssueImage with IssueId set to this issue's Id; an
                        // image whose upload returns null is not retried.
                        foreach (UnknownFreightImage freightImage in unknownFreightIssue.UnknownFreightImage.Where(x => !string.IsNullOrEmpty(x.PathName)))
                        {
                            freightImage.Filename = "";
                            freightImage.ImageByte = File.ReadAllBytes(freightImage.PathName);
                            freightImage.DriverNumber = freightImage.DriverNumber;
                            freightImage.IssueId = unknownFreightIssue.Id;
                            await AddUnknownFreightIssueImage(freightImage);
                        }

                        // Clearing the list keeps image bytes out of the PUT body. It changes the
                        // caller's object, so an issue queued after a failed PUT carries no
                        // images.
                        unknownFreightIssue.UnknownFreightImage = new List<UnknownFreightImage>();
                    }

                    var content = new StringContent(JsonConvert.SerializeObject(unknownFreightIssue, new JsonSerializerSettings() { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore }), Encoding.UTF8, "application/json");
                    var results = await ApiService.PutAsync<UnknownFreightIssue>(string.Format(unknownFreightIssueApiEndPoint, "", unknownFreightIssue.Id, ""), content, true);
                    if (results != null)
                        return results;
                }
                if (updateCache)
                {
                    AddToUnknownFreightIssueUpdateCache(unknownFreightIssue);
                    return null;
                }
                return null;
            }
            catch
            {
                if (updateCache)
                {
                    AddToUnknownFreightIssueUpdateCache(unknownFreightIssue);
                    return null;
                }
                return null;
            }
        }

        public bool AddToUnknownFreightIssueUpdateCache(UnknownFreightIssue unknownFreightIssue)
        {
            return CacheService.AddToCachedList("UnknownFreightIssueUpdateToSend", unknownFreightIssue);
        }


        /// <summary>
        /// Posts a new issue with image bytes inline, unlike the status update, which uploads
        /// images separately. The fallback queues to the same UnknownFreightIssueUpdateToSend list
        /// as status updates and returns the original object; with updateCache false or a failed
        /// queue it throws after a second queue attempt in the catch.
        /// </summary>
        public async Task<UnknownFreightIssue> AddUnknownFreightIssue(UnknownFreightIssue unknownFreightIssue, bool updateCache = true)
        {
            try
            {
                if (ConnectivityService.CheckConnectivity())
                {
                    if (unknownFreightIssue.UnknownFreightImage != null)
                    {
                        foreach (UnknownFreightImage freightImage in unknownFreightIssue.UnknownFreightImage)
                        {
                            freightImage.Filename = "";
                            // A null or missing PathName throws here and routes the issue to the
                            // cache fallback.
                            freightImage.ImageByte = File.ReadAllBytes(freightImage.PathName);
                            freightImage.DriverNumber = freightImage.DriverNumber;
                            freightImage.IssueId = freightImage.IssueId;
                        }
                    }
                    var content = new StringContent(JsonConvert.SerializeObject(unknownFreightIssue, new JsonSerializerSettings() { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore }), Encoding.UTF8, "application/json");
                    var results = await ApiService.PostAsync<UnknownFreightIssue>(string.Format(unknownFreightIssueApiEndPoint, "", "", ""), content, true);
                    if (results != null)
                        return results;
                }
                if (updateCache && AddToUnknownFreightIssueUpdateCache(unknownFreightIssue))
                {
                    return unknownFreightIssue;
                }
                throw new Exception("Upload Failed and Saving to Cache Failed");
            }
            catch (Exception ex)
            {
                // Errors are tracked so we can see if there is something wrong with caching
                Crashes.TrackError(ex);
                if (updateCache && AddToUnknownFreightIssueUpdateCache(unknownFreightIssue))
                {
                    return unknownFreightIssue;
                }
                throw new Exception("Upload Failed and Saving to Cache Failed");
            }
        }

        /// <summary>
        /// Wraps the freight image in a DriverMessageImages payload, carrying the issue id in
        /// DriverMessageDetailId, posts it to the freight image endpoint and reads the response as
        /// an UnknownFreightImage. An empty PathName or any failure gives null without caching.
        /// </summary>
        public async Task<UnknownFreightImage> AddUnknownFreightIssueImage(UnknownFreightImage unknownFreightImage, bool updateCache = true)
        {
            if (string.IsNullOrEmpty(unknownFreightImage.PathName))
            {
                return null;
            }
            if (!string.IsNullOrEmpty(unknownFreightImage.PathName))
            {
                try
                {
                    var inputImage = new DriverMessageImages
                    {
                        Filename = "",
                        ImageByte = File.ReadAllBytes(unknownFreightImage.PathName),
                        DriverNumber = unknownFreightImage.DriverNumber,
                        DriverMessageDetailId = unknownFreightImage.IssueId
                    };
                    var content = new StringContent(JsonConvert.SerializeObject(inputImage, new JsonSerializerSettings() { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore, NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");
                    return await ApiService.PostAsync<UnknownFreightImage>(unknownFreightIssueImageApiEndPoint ?? "", content, true);
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                    return null;
                }

            }

            return null;


        }

        /// <summary>
        /// Deletes one scanned barcode: Id 9, issue 5, type 2 and value "A B" give
        /// "/9?issueid=5&amp;type_id=2&amp;scan_code=A%20B" after the API base, and a null value
        /// becomes an empty scan_code. On a true response the matching entry is dropped from the
        /// pending-delete queue; false responses and logged exceptions return false.
        /// </summary>
        public async Task<bool> DeletePiece(UnknownFreightBarcode freightBarcode)
        {
            try
            {
                var deleteScan = await ApiService.DeleteAsync<bool>(string.Format(deleteUnknownFreightIssueScanApiEndPoint, App.APIEndPoint, $"/{freightBarcode.Id}?issueid={freightBarcode.IssueId}&type_id={freightBarcode.BarcodeTypeId}&scan_code={Uri.EscapeDataString(freightBarcode.BarcodeValue ?? "")}") ?? "", true);
                if (deleteScan)
                {
                    RemoveDeletedFreightBarcodeFromCache(freightBarcode);
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return false;
            }
        }

        /// <summary>
        /// Queues a barcode deletion under the key that UpdateDataFromPhoneToServer loads into
        /// DeleteUnknownFreightBarcodeToSend.
        /// </summary>
        public bool AddDeletedFreightBarcodeToSendCache(UnknownFreightBarcode item)
        {
            return CacheService.AddToCachedList("DeleteUnknownFreightBarcodeToSend", item);
        }


        /// <summary>
        /// Matches on issue id, barcode value and type, not on Id, and removes only the first
        /// match, so two identical queued entries leave one behind. The list is saved back even
        /// with no match, which restarts its one-day expiry. Returns true whenever it completes,
        /// including when the queue is absent or expired.
        /// </summary>
        public bool RemoveDeletedFreightBarcodeFromCache(UnknownFreightBarcode itm)
        {
            if (CacheService.CacheAvailable("DeleteUnknownFreightBarcodeToSend"))
            {
                var cachedList = CacheService.GetCacheByKey<List<UnknownFreightBarcode>>("DeleteUnknownFreightBarcodeToSend");
                if (cachedList.Any(x => x.IssueId == itm.IssueId && x.BarcodeValue == itm.BarcodeValue && x.BarcodeTypeId == itm.BarcodeTypeId))
                    cachedList.Remove(cachedList.Where(x => x.IssueId == itm.IssueId && x.BarcodeValue == itm.BarcodeValue && x.BarcodeTypeId == itm.BarcodeTypeId)?.FirstOrDefault());
                CacheService.SaveToCache("DeleteUnknownFreightBarcodeToSend", new List<UnknownFreightBarcode>(cachedList));
            }

            return true;
        }

    }
}
