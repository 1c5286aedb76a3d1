/*
 * Reads and writes delivery stop data against a REST API and keeps fallbacks in the local cache
 * service. Stops, settings and terminals come from the API only when the connectivity service
 * reports online. They fall back to cached copies when offline or when the call throws. Writes
 * serialize a model to JSON and send it; on success, matching entries leave the "StopItemsToSend"
 * or "DeletedStopItemsToSend" queues that the Add...ToSendCache methods fill. Exceptions inside
 * the API calls are reported to App Center Crashes and become false, null or cached results
 * instead of propagating.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TaldeNo.Models;
using TaldeNo.Models.ServerResponceModels;
using TaldeNo.Services;
using TaldeNo;
using Newtonsoft.Json;
using System.Text;
using System;
using System.Net.Http;
using Microsoft.AppCenter.Crashes;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using System.Xml.Linq;
using Prism.Services;

namespace TaldeNo.Services
{
    public class StopService : IStopService
    {
        public IApiService ApiService { get; }
        public ICacheService CacheService { get; }
        public IConnectivityService ConnectivityService { get; }
        /// <summary>
        /// Placeholder {0} takes the driver number and {1} the API base; GetStopsFromApi appends
        /// its query options after formatting.
        /// </summary>
        string endpoint = "{1}/mobilestops/?driverNumber={0}";
        /// <summary>
        /// These instance initializers read App.APIEndPoint once, when the service is constructed,
        /// so a later change to it does not reach these URLs.
        /// </summary>
        string exceptionCodeEndpoint = App.APIEndPoint + "/exceptioncodes";
        string StopEndApipoint = App.APIEndPoint + "/mobilestops";
        string MobileImagesEndApipoint = App.APIEndPoint + "/mobileimages";
        /// <summary>
        /// {0} is the API base and {1} a suffix: empty when posting new items, or "/id?query" for a
        /// delete.
        /// </summary>
        string AddOverageEndApipoint = "{0}/item{1}";
        string configSettingsEndPoint = App.APIEndPoint + "/settings";
        string terminalsEndPoint = "{0}/terminal?driver_id={1}";
        string driverGpsEndPoint = "{0}/gps";
        public StopService(IApiService apiService, ICacheService cacheService, IConnectivityService connectivityService)
        {
            ApiService = apiService;
            CacheService = cacheService;
            ConnectivityService = connectivityService;
        }
        public bool IsStopsCacheAvailable()
        {
            return CacheService.CacheAvailable("MobileStops");
        }
        /// <summary>
        /// With a manifest number, a stop is kept if it has no manifest or a matching one. With an
        /// empty manifest number, every stop of the driver is kept. All the driver's cached stops
        /// then replace the whole "MobileStops" entry, so other drivers' stops leave the cache.
        /// </summary>
        public List<MobileStop> GetCachedStops(string driverNumber,string manifest_number)
        {
            var driverStops = CacheService.GetCacheByKey<List<MobileStop>>("MobileStops").Where(d => d.DriverNumber == driverNumber).ToList();
            var stops = driverStops.Where(d => string.IsNullOrEmpty(d.Manifest) || d.Manifest == manifest_number).ToList();
            if(string.IsNullOrEmpty(manifest_number)) {
                stops = new List<MobileStop>(driverStops);
            }
            // Keeps the result non-null, so callers get an empty list instead.
            if (stops == null)
            {
                stops = new List<MobileStop>();
            }
            CacheService.SaveToCache("MobileStops", driverStops);
            return stops;
        }
        public async Task<List<MobileStop>?> GetStopsFromApi(string driverNumber, int? manifest_id = null, string? manifest_number = null, bool refresh = false)
        {
            _ = string.IsNullOrEmpty(driverNumber);
            if (ConnectivityService.IsOnline)
            {
                try
                {
                    // Query options are appended in a fixed order, for example driver D1 with
                    // manifest_id 5 and refresh gives "...?driverNumber=D1&date=<today as
                    // MM-dd-yyyy>&manifest_id=5&filter=modified".
                    string url = "&date=" + DateTime.Now.Date.ToString("MM-dd-yyyy");
                    if (manifest_id != null)
                    {
                        url += $"&manifest_id={manifest_id}";
                    }
                    if (!string.IsNullOrEmpty(manifest_number))
                    {
                        url += "&manifest_number=" + manifest_number;
                    }
                    if (refresh)
                    {
                        url += "&filter=modified";
                    }
                    var endpoint = string.Format(this.endpoint, driverNumber, App.APIEndPoint) + url;
                    // A successful result is returned as is and is not written to the cache here.
                    return await ApiService.GetAsync<List<MobileStop>>(string.Format(endpoint));

                }
                catch (Exception readFromAPIEx)
                {
                    Crashes.TrackError(readFromAPIEx);
                    // On any exception the cached stops are returned instead, filtered by manifest
                    // number only; manifest_id plays no part in that filter.
                    return GetCachedStops(driverNumber, manifest_number);
                }
            }
            else
            {
                return GetCachedStops(driverNumber, manifest_number);
            }
        }
        /// <summary>
        /// Runs only when online; on failure the error is tracked and the cached exception codes
        /// stay as they were.
        /// </summary>
        public async Task GetExceptionCodes()
        {
            try
            {
                if (ConnectivityService.IsOnline)
                {
                    var endPoint = string.Format(exceptionCodeEndpoint ?? "");
                    var exceptionCodes = await ApiService.GetAsync<List<ExceptionCodes>>(string.Format(endPoint));
                    // The API result replaces the cached "ExceptionCodes" entry whole.
                    CacheService.SaveToCache("ExceptionCodes", exceptionCodes);
                }
            }
            catch (Exception readFromAPIEx)
            {
                Crashes.TrackError(readFromAPIEx);
            }
        }
        public async Task<bool> UpdateStop(MobileStop stop)
        {
            try
            {
                
                // Only the fields listed here are sent; with NullValueHandling.Ignore, any of them
                // left null is omitted from the JSON body rather than sent as null.
                var updatedStop = new MobileStop{ Id = stop.Id, stop_event_id = stop.stop_event_id, ActualDelPcs = stop.ActualDelPcs, ExpItemNotReceived = stop.ExpItemNotReceived, ExpCustRejDamage = stop.ExpCustRejDamage, ExpCustRejOther = stop.ExpCustRejOther, ExpDrvLostTransit = stop.ExpDrvLostTransit, ActualDelPallets = stop.ActualDelPallets, Status = stop.Status, RecievedBy = stop.RecievedBy, DeliveryNotes = stop.DeliveryNotes, ActualDeliveryDatetime = stop.ActualDeliveryDatetime, DeliveryGeoLAt = stop.DeliveryGeoLAt, DeliveryGeoLong = stop.DeliveryGeoLong, ArriveTime = stop.ArriveTime, DepartTime = stop.DepartTime, ShipmentDescription = stop.ShipmentDescription, ShipmentNotes = stop.ShipmentNotes, DeliverySyncDate = stop.DeliverySyncDate, ExceptionCode = stop.ExceptionCode, DriverNumber = stop.DriverNumber, IsPickup = stop.IsPickup, ActualPuPallets = stop.ActualPuPallets, ActualPuPcs = stop.ActualPuPcs, ProLabelNumber = stop.ProLabelNumber, BolVerified = stop.BolVerified, PickupReceivedBy = stop.PickupReceivedBy, PickupNotes = stop.PickupNotes, PickupArriveTime = stop.PickupArriveTime, PickupActualDatetime = stop.PickupActualDatetime, PickupDepartTime = stop.PickupDepartTime, EventDateTime = stop.EventDateTime, DriversNotes = stop.DriversNotes };
                var jsonSettings = new JsonSerializerSettings() { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore, NullValueHandling = NullValueHandling.Ignore };
                var data = new StringContent(JsonConvert.SerializeObject(updatedStop, jsonSettings) ?? "", Encoding.UTF8, "application/json");
                var response = await ApiService.SendAsyncWithNoDataReturn($"{StopEndApipoint}/{stop.Id}", data);
                if (!response)
                {
                    // On a false response the caller's stop is marked unsynced and its retry time
                    // and count advance, e.g. a count of 2 becomes 3; an exception leaves these
                    // fields as they were.
                    stop.DeliverySyncDate = null;

                    stop.SyncTryingDate = DateTime.Now;
                    stop.SyncTryingCount++;
                }
                return response;

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true when there is no path or the upload call completed, and false when the
        /// image is already marked uploaded or the upload threw.
        /// </summary>
        public async Task<bool> UpdateImage(MobileImages image)
        {
            if (string.IsNullOrEmpty(image.PathName))
            {
                return true;
            }

            // Passes when IsServerUpdated is false or null; a true value skips the upload.
            if ((image.IsServerUpdated.HasValue && !image.IsServerUpdated.Value) || !image.IsServerUpdated.HasValue)
            {
                if (!string.IsNullOrEmpty(image.PathName))
                {
                    try
                    {
                        // The file is read whole into ImageByte and Filename is sent empty; a
                        // missing or unreadable file throws and lands in the catch.
                        var updateImage = new MobileImages{ ImageType = image.ImageType, Filename = "", ImageByte = File.ReadAllBytes(image.PathName), DriverNumber = image.DriverNumber, StopEventId = image.StopEventId, StopDetailId = image.StopDetailId };
                        var jsonSettings = new JsonSerializerSettings() { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore, NullValueHandling = NullValueHandling.Ignore };
                        var data = new StringContent(JsonConvert.SerializeObject(updateImage, jsonSettings) ?? "", Encoding.UTF8, "application/json");
                        var response = await ApiService.PostAsync<MobileImages>(MobileImagesEndApipoint ?? "", data);
                        // Status 1 means the server returned a record with a positive Id, 2 any
                        // other reply; either way the image is marked as updated, so this method
                        // will not send it again.
                        if (response != null && response.Id > 0)
                        {
                            image.ServerUpdateStatus = 1;
                        }
                        else
                        {
                            image.ServerUpdateStatus = 2;
                        }
                        image.IsServerUpdated = true;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                        return false;
                    }
                }
            }
            return false;
        }
        public async Task<bool> AddNewPieces(List<ItemDetail> itemDetails)
        {
            try
            {
                var jsonSettings = new JsonSerializerSettings() { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore, NullValueHandling = NullValueHandling.Ignore };
                var data = new StringContent(JsonConvert.SerializeObject(itemDetails, jsonSettings) ?? "", Encoding.UTF8, "application/json");
                // With an empty suffix the URL is "{base}/item"; only a reply of true clears the
                // items, and a null or false reply keeps them queued.
                var response = await ApiService.PostAsync<bool?>(string.Format(AddOverageEndApipoint, App.APIEndPoint, "") ?? "", data);
                if (response != null && response.Value)
                {
                    RemoveStopItemsFromCache(itemDetails);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                return false;
            }
        }

        public async Task<bool> DeletePiece(ItemDetail itemDetail)
        {
            try
            {
                // Builds, for example, "{base}/item/42?stopid=7&scan_code=ABC", with the barcode
                // URL-encoded.
                var response = await ApiService.DeleteAsync<bool>(string.Format(AddOverageEndApipoint, App.APIEndPoint, "/" + itemDetail.Id + "?stopid=" + itemDetail.StopDetailId + "&scan_code=" + Uri.EscapeDataString(itemDetail.Barcode)) ?? "");
                // Only a true reply removes the item from the deleted-items send queue.
                if (response)
                {
                    RemoveDeleteStopItemsFromCache(itemDetail);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                return false;
            }
        }

        public async Task<bool> AddStopItemsToSendCache(List<ItemDetail> items)
        {
            foreach (var item in items)
            {
                // Each item waits 500 ms before being added, so ten items take about five seconds;
                // the method returns true in every case.
                await Task.Delay(500);
                CacheService.AddToCachedList("StopItemsToSend", item);
            }
            return true;
        }
        
        /// <summary>
        /// For each given item, removes at most one queued entry with the same StopDetailId and
        /// Barcode. Items with no match are ignored, and the method returns true even when no queue
        /// exists.
        /// </summary>
        public bool RemoveStopItemsFromCache(List<ItemDetail> items)
        {
            if (CacheService.CacheAvailable("StopItemsToSend"))
            {
                var stopItems = CacheService.GetCacheByKey<List<ItemDetail>>("StopItemsToSend");

                foreach (var itm in items)
                {
                    if (stopItems.Any(x => x.StopDetailId == itm.StopDetailId && x.Barcode == itm.Barcode))
                    {
                        stopItems.Remove(stopItems.Where(x => x.StopDetailId == itm.StopDetailId && x.Barcode == itm.Barcode).FirstOrDefault());
                    }
                }

                // The pruned list is saved back as a new list under the same key.
                CacheService.SaveToCache("StopItemsToSend", new List<ItemDetail>(stopItems));
            }

            return true;
        }
        
        public bool AddDeletedStopItemsToSendCache(ItemDetail item)
        {
            CacheService.AddToCachedList("DeletedStopItemsToSend", item);
            return true;
        }
        
        /// <summary>
        /// Same matching as RemoveStopItemsFromCache, applied to a single item in the deleted-items
        /// queue.
        /// </summary>
        public bool RemoveDeleteStopItemsFromCache(ItemDetail itm)
        {
            if (CacheService.CacheAvailable("DeletedStopItemsToSend"))
            {
                var stopItems = CacheService.GetCacheByKey<List<ItemDetail>>("DeletedStopItemsToSend");
                if (stopItems.Any(x => x.StopDetailId == itm.StopDetailId && x.Barcode == itm.Barcode))
                {
                    stopItems.Remove(stopItems.Where(x => x.StopDetailId == itm.StopDetailId && x.Barcode == itm.Barcode).FirstOrDefault());
                }
                CacheService.SaveToCache("DeletedStopItemsToSend", new List<ItemDetail>(stopItems));
            }
            return true;
        }

        /// <summary>
        /// Online: fetches, caches and returns the settings. Offline or on an exception: returns
        /// the cached settings, or null when none are cached.
        /// </summary>
        public async Task<List<ConfigSettings>?> GetConfigSettings()
        {
            try
            {
                if (ConnectivityService.IsOnline)
                {
                    var configSettings = await ApiService.GetAsync<List<ConfigSettings>>(string.Format(configSettingsEndPoint ?? ""));
                    CacheService.SaveToCache("ConfigSettings", configSettings);
                    return configSettings;
                }
                else
                {
                    if (CacheService.CacheAvailable("ConfigSettings"))
                    {
                        return CacheService.GetCacheByKey<List<ConfigSettings>>("ConfigSettings");
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                if (CacheService.CacheAvailable("ConfigSettings"))
                {
                    return CacheService.GetCacheByKey<List<ConfigSettings>>("ConfigSettings");
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Same online, offline and failure handling as GetConfigSettings, under the "TerminalList"
        /// key, with driver_id in the query string.
        /// </summary>
        public async Task<List<TerminalDetail>?> GetTerminals(int driver_id)
        {
            try
            {
                if (ConnectivityService.IsOnline)
                {
                    var terminals = await ApiService.GetAsync<List<TerminalDetail>>(string.Format(terminalsEndPoint, App.APIEndPoint, driver_id));
                    CacheService.SaveToCache("TerminalList", terminals);
                    return terminals;
                }
                else
                {
                    if (CacheService.CacheAvailable("TerminalList"))
                    {
                        return CacheService.GetCacheByKey<List<TerminalDetail>>("TerminalList");
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                if (CacheService.CacheAvailable("TerminalList"))
                {
                    return CacheService.GetCacheByKey<List<TerminalDetail>>("TerminalList");
                }
                else
                {
                    return null;
                }
            }
        }

        public async Task<bool> PostDriverGPSData(List<GpsLoggingData> gpsLoggingDatas)
        {
            try
            {
                // Unlike the other posts, the body is not indented and reference loops are not
                // ignored; only null values are left out.
                var jsonSettings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
                var data = new StringContent(JsonConvert.SerializeObject(gpsLoggingDatas, jsonSettings) ?? "", Encoding.UTF8, "application/json");
                return await ApiService.PostAsync<bool>(string.Format(driverGpsEndPoint, App.APIEndPoint) ?? "", data);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return false;
            }
        }
        /// <summary>
        /// Sends the pro number URL-encoded to "{base}/mobilestops/pronumberdtl" and returns the
        /// server's string, or null when the call throws.
        /// </summary>
        public async Task<string> StopProNumberValidation(string pronumber)
        {
            try
            {
                var url = String.Format(StopEndApipoint, App.APIEndPoint) + "/pronumberdtl?pronumber=" + Uri.EscapeDataString(pronumber);


                return await ApiService.GetAsync<string>(url);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return null;
            }
        }
    }
}
