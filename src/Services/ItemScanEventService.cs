/*
 * Moves item scan events between the backend and two local cache keys. GetScanItemsEvents starts
 * from the "ItemScanEvents" cache and, with internet access, merges in server events by Id.
 * AddItemScanEvent posts a new scan when connected. If it is not connected, or the post fails, and
 * updateCache is set, it appends the scan to the separate "ItemScanEventsToSend" list, which
 * RemoveScanItemFromCache trims later. UpdateItemScans walks the "ItemScanEvents" cache, posts
 * entries not yet flagged IsServerUpdated and saves the flags back after each entry.
 */
using TaldeNo.Extensions;
using TaldeNo.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System.Text;

namespace TaldeNo.Services
{
    public class ItemScanEventService : IItemScanEventService
    {
        public IApiService ApiService { get; }
        public ICacheService CacheService { get; }
        public IConnectivityService ConnectivityService { get; }

        /// <summary>
        /// Only the constructor in this class assigns it, setting it to false.
        /// </summary>
        public bool IsBackgroundProcessComplete { get; set; }
        
        /// <summary>
        /// Filled with App.APIEndPoint per call, through Replace in GetScanItemsEvents and through
        /// string.Format elsewhere; both give "{APIEndPoint}/itemscan".
        /// </summary>
        string endpoint = "{0}/itemscan";

        public ItemScanEventService(IApiService apiService, ICacheService cacheService, IConnectivityService connectivityService)
        {
            ApiService = apiService;
            CacheService = cacheService;
            ConnectivityService = connectivityService;

            IsBackgroundProcessComplete = false;
        }

        public bool IsScanEventsCacheAvailable()
        {
            return CacheService.CacheAvailable("ItemScanEvents");
        }

        /// <summary>
        /// Returns null, not an empty list, when no "ItemScanEvents" entry exists.
        /// </summary>
        public List<ItemScanEvent> GetCachedScanEvents()
        {
            if (IsScanEventsCacheAvailable())
            {
                return CacheService.GetCacheByKey<List<ItemScanEvent>>("ItemScanEvents");
            }
            return null;
        }

        /// <summary>
        /// Removes only the first queued event with the same ItemDetailId and ScanTypeId, so each
        /// duplicate needs its own call. It returns true whether or not anything was found or
        /// removed.
        /// </summary>
        public bool RemoveScanItemFromCache(ItemScanEvent scanEvent)
        {
            if (CacheService.CacheAvailable("ItemScanEventsToSend"))
            {
                List<ItemScanEvent> cachedData = CacheService.GetCacheByKey<List<ItemScanEvent>>("ItemScanEventsToSend");

                if (cachedData.Any(x => x.ItemDetailId == scanEvent.ItemDetailId && x.ScanTypeId == scanEvent.ScanTypeId))
                {
                    cachedData.Remove(cachedData.Where(x => x.ItemDetailId == scanEvent.ItemDetailId && x.ScanTypeId == scanEvent.ScanTypeId).FirstOrDefault());
                    // A copy of the trimmed list is saved back under the same key.
                    CacheService.SaveToCache<List<ItemScanEvent>>("ItemScanEventsToSend", new List<ItemScanEvent>(cachedData));
                }
            }
            return true;
        }

        /// <summary>
        /// Server events are added only when their Id is not already cached, so a cached entry is
        /// kept over a server version with the same Id. Errors are reported to Crashes and then
        /// thrown again.
        /// </summary>
        public async Task<List<ItemScanEvent>> GetScanItemsEvents()
        {
            try
            {
                List<ItemScanEvent> scanItems = new List<ItemScanEvent>();

                if (CacheService.CacheAvailable("ItemScanEvents"))
                {
                    scanItems = CacheService.GetCacheByKey<List<ItemScanEvent>>("ItemScanEvents");
                }

                try
                {
                    // Reads Connectivity.NetworkAccess directly rather than through
                    // ConnectivityService, so the request is made only when the state is exactly
                    // NetworkAccess.Internet.
                    if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                    {
                        // A non-empty cache adds "?filter=modified", for example three cached
                        // events give "{APIEndPoint}/itemscan?filter=modified"; an empty cache
                        // fetches without a filter.
                        string newEndPoint = $"{endpoint}".Replace("{0}", $"{App.APIEndPoint}") + (scanItems.Count > 0 ? "?filter=modified" : "");
                        List<ItemScanEvent> scanEventList = await ApiService.GetAsync<List<ItemScanEvent>>($"{newEndPoint}");

                        if (scanEventList != null)
                        {
                            foreach (var item in scanEventList)
                            {
                                if (!scanItems.Any(x => x.Id == item.Id))
                                {
                                    scanItems.Add(item);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                    throw ex;
                }

                return scanItems;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Connectivity is checked for each entry, and an entry checked while offline is neither
        /// posted nor saved before the loop moves on. Entries already flagged IsServerUpdated are
        /// skipped, but the cache is still rewritten for them.
        /// </summary>
        public async Task UpdateItemScans()
        {
            if (CacheService.CacheAvailable("ItemScanEvents"))
            {
                List<ItemScanEvent> itemScanEventList = CacheService.GetCacheByKey<List<ItemScanEvent>>("ItemScanEvents");
                foreach (var scanItem in itemScanEventList)
                {
                    if (ConnectivityService.CheckConnectivity())
                    {
                        if (scanItem.IsServerUpdated != true)
                        {
                            // Setting the Unspecified kind makes Json.NET write ScanDatetime
                            // without a UTC or offset suffix. The cached object itself is changed
                            // and saved in that form.
                            scanItem.ScanDatetime = scanItem.ScanDatetime.HasValue ? DateTime.SpecifyKind(scanItem.ScanDatetime.Value, DateTimeKind.Unspecified) : scanItem.ScanDatetime;

                            var httpContent = new StringContent(JsonConvert.SerializeObject(scanItem), Encoding.UTF8, "application/json");
                            ItemScanEvent response = await ApiService.PostAsync<ItemScanEvent>(string.Format(endpoint, App.APIEndPoint), httpContent, true);
                            // A null reply leaves the flag false, so the entry is posted again on
                            // the next run.
                            scanItem.IsServerUpdated = response != null;
                        }
                        // Saving inside the loop keeps flags already set if a later post throws,
                        // since this method catches no exceptions.
                        CacheService.SaveToCache<List<ItemScanEvent>>("ItemScanEvents", new List<ItemScanEvent>(itemScanEventList));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the server's reply when a connected post succeeds. Otherwise, with updateCache
        /// true, it queues the caller's event in "ItemScanEventsToSend" and returns it; with
        /// updateCache false, or when the cache add fails, it throws. An exception during the post
        /// takes the same cache path.
        /// </summary>
        public async Task<ItemScanEvent> AddItemScanEvent(ItemScanEvent itemScanEvent, bool updateCache)
        {
            try
            {
                if (ConnectivityService.CheckConnectivity())
                {
                    // The copy sent carries ScanDatetime with the Unspecified kind, while the
                    // caller's event keeps its original kind and is the object that gets cached.
                    ItemScanEvent scanEventToSend = new ItemScanEvent()
                    {
                        Id = itemScanEvent.Id,
                        ItemDetailId = itemScanEvent.ItemDetailId,
                        ScanTypeId = itemScanEvent.ScanTypeId,
                        ScanDatetime = itemScanEvent.ScanDatetime.HasValue ? DateTime.SpecifyKind((DateTime)itemScanEvent.ScanDatetime, DateTimeKind.Unspecified) : itemScanEvent.ScanDatetime,
                        ScanNote = itemScanEvent.ScanNote,
                        GeoLong = itemScanEvent.GeoLong,
                        GeoLAt = itemScanEvent.GeoLAt,
                        DriverId = itemScanEvent.DriverId,
                        StopDetailId = itemScanEvent.StopDetailId,
                        Barcode = itemScanEvent.Barcode,
                        StopEventId = itemScanEvent.StopEventId
                    };

                    // ReferenceLoopHandling.Ignore skips a property that points back to an object
                    // already being serialized instead of throwing.
                    var httpContent = new StringContent(JsonConvert.SerializeObject(scanEventToSend,
                        new JsonSerializerSettings
                        {
                            Formatting = Formatting.Indented,
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                        }), Encoding.UTF8, "application/json");
                    var response = await ApiService.PostAsync<ItemScanEvent>(string.Format(endpoint, App.APIEndPoint), httpContent);
                    if (response != null)
                        return response;
                }
                if (updateCache && AddToItemScansCache(itemScanEvent))
                {
                    return itemScanEvent;
                }
                throw new Exception("Upload Failed and Saving to Cache Failed");
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                if (updateCache && AddToItemScansCache(itemScanEvent))
                {
                    return itemScanEvent;
                }
                throw new Exception("Upload Failed and Saving to Cache Failed");
            }
        }

        /// <summary>
        /// Appends to the send queue through CacheService.AddToCachedList and returns its result
        /// unchanged.
        /// </summary>
        public bool AddToItemScansCache(ItemScanEvent itemScanEvent)
        {
            return CacheService.AddToCachedList<ItemScanEvent>("ItemScanEventsToSend", itemScanEvent);
        }

    }
}
