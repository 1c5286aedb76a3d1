/*
 * Wraps MonkeyCache's Barrel store as the app's local cache and offline upload queue, plus a
 * pass-through to MAUI SecureStorage. The constructor points the Barrel at a folder under the
 * documents directory, so it must run before any other member uses Barrel.Current. Writes go
 * through SaveToCache, which stores one value, or AddToCachedList, which appends to a stored list;
 * both give entries a one-day lifetime. UpdateDataFromPhoneToServer reads the pending-upload lists
 * back into the application state service and reports whether any of them still has work.
 */
using TaldeNo.Models;
using Microsoft.AppCenter.Crashes;
using MonkeyCache.SQLite;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TaldeNo.Services
{
    public class CacheService: ICacheService
    {
        /// <summary>
        /// Used both as the Barrel application id and as the name of the cache folder.
        /// </summary>
        private string ApplicationId = "com.refractored.localDB";
        private string StopEndApipoint = App.APIEndPoint + "/mobilestops";
        private string MobileImagesEndApipoint = App.APIEndPoint + "/mobileimages";

        public CacheService(IApiService apiService)
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // MonkeyCache local storage db settings.  
            Barrel.ApplicationId = ApplicationId;
            // The store lives in a folder named after ApplicationId under the documents path.
            Barrel.Create(System.IO.Path.Combine(documents, ApplicationId));

            ApiService = apiService;
        }

        public IApiService ApiService { get; }

        /// <summary>
        /// An entry that exists but is past its one-day expiry counts as unavailable, so callers
        /// fall back or start a fresh list instead of reading stale data.
        /// </summary>
        public bool CacheAvailable(string key)
        {
            return Barrel.Current.Exists(key) && !Barrel.Current.IsExpired(key);
        }

        /// <summary>
        /// Reports true whenever EmptyAll returns; exceptions from it are not caught here and reach
        /// the caller.
        /// </summary>
        public bool ClearCache()
        {
            Barrel.Current.EmptyAll();
            return true;
        }

        public bool ClearCacheByKey(string key)
        {
            Barrel.Current.Empty(key);
            return true;   
        }

        /// <summary>
        /// Does no expiry check of its own; callers gate reads with CacheAvailable.
        /// </summary>
        public T GetCacheByKey<T>(string key)
        {
            return Barrel.Current.Get<T>(key);
        }

        public async Task<string> GetSecureStorageByKey(string key)
        {
           return await Microsoft.Maui.Storage.SecureStorage.GetAsync(key);
        }

        /// <summary>
        /// A null object is skipped but still reported as success; a non-null one is stored for one
        /// day. Storage or serialization failures are logged to App Center and return false instead
        /// of throwing.
        /// </summary>
        public bool SaveToCache<T>(string key, T objectToCache)
        {
            try
            {
                if (objectToCache != null)
                {
                    Barrel.Current.Add(key, objectToCache, TimeSpan.FromDays(1));
                }

                return true;
            }
            catch (System.Exception ex)
            {
                // Errors are tracked so we can see if there is something wrong with caching
                Crashes.TrackError(ex);
                return false;
            }
        }

        /// <summary>
        /// With a live entry holding, say, two items, it reads them, adds the third, empties the
        /// key and stores all three with a fresh one-day expiry. With no entry or an expired one it
        /// starts a new one-item list, so items left in an expired list are replaced.
        /// </summary>
        public bool AddToCachedList<T>(string key, T objectToCache)
        {
            try
            {
                if (CacheAvailable(key))
                {
                    var cachedList = Barrel.Current.Get<List<T>>(key);
                    cachedList.Add(objectToCache);
                    ClearCacheByKey(key);
                    Barrel.Current.Add(key: key, data: cachedList, expireIn: TimeSpan.FromDays(1));
                }
                else
                {
                    Barrel.Current.Add(key: key, data: new List<T> { objectToCache }, expireIn: TimeSpan.FromDays(1));
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // Errors are tracked so we can see if there is something wrong with caching
                Crashes.TrackError(ex);
                return false;
            }
        }

        /// <summary>
        /// Loads each unexpired pending-upload list into the matching property on the supplied
        /// state service; properties whose keys are missing or expired keep their existing values.
        /// Returns true when any of the first seven lists is non-empty; GPS data is loaded but does
        /// not affect the result. Errors are logged and give false.
        /// </summary>
        public bool UpdateDataFromPhoneToServer(IApplicationStateService ApplicationStateService)
        {
            try
            {
                if (CacheAvailable("StopsToSend"))
                {
                    ApplicationStateService.StopsToSend = GetCacheByKey<List<MobileStop>>("StopsToSend");
                }

                if (CacheAvailable("ItemScanEventsToSend"))
                {
                    // Only scan events with Id 0 are kept, so events that already carry an id are
                    // dropped from the upload set.
                    ApplicationStateService.ItemScanEventsToSend = GetCacheByKey<List<ItemScanEvent>>("ItemScanEventsToSend").Where(x => x.Id == 0).ToList();
                }

                if (CacheAvailable("ImagesToSend"))
                {
                    ApplicationStateService.ImagesToSend = GetCacheByKey<List<MobileImages>>("ImagesToSend");
                }

                if (CacheAvailable("StopItemsToSend"))
                {
                    ApplicationStateService.ItemsToSend = GetCacheByKey<List<ItemDetail>>("StopItemsToSend");
                }

                if (CacheAvailable("DeletedStopItemsToSend"))
                {
                    ApplicationStateService.DeleteItemsToSend = GetCacheByKey<List<ItemDetail>>("DeletedStopItemsToSend");
                }

                if (CacheAvailable("UnknownFreightIssueUpdateToSend"))
                {
                    ApplicationStateService.UnknownFreightIssueUpdateToSend = GetCacheByKey<List<UnknownFreightIssue>>("UnknownFreightIssueUpdateToSend");
                }

                if (CacheAvailable("DeleteUnknownFreightBarcodeToSend"))
                {
                    ApplicationStateService.DeleteUnknownFreightBarcodeToSend = GetCacheByKey<List<UnknownFreightBarcode>>("DeleteUnknownFreightBarcodeToSend");
                }

                if (CacheAvailable("GpsLoggingDataToSend"))
                {
                    ApplicationStateService.GpsLoggingDataToSend = GetCacheByKey<List<GpsLoggingData>>("GpsLoggingDataToSend");
                }

                if ((ApplicationStateService.StopsToSend != null && ApplicationStateService.StopsToSend.Count > 0) || 
                    (ApplicationStateService.ItemScanEventsToSend != null && ApplicationStateService.ItemScanEventsToSend.Count > 0) ||
                    (ApplicationStateService.ImagesToSend != null && ApplicationStateService.ImagesToSend.Count() > 0) ||
                    (ApplicationStateService.ItemsToSend != null && ApplicationStateService.ItemsToSend.Count() > 0) ||
                    (ApplicationStateService.DeleteItemsToSend != null && ApplicationStateService.DeleteItemsToSend.Count() > 0) ||
                    (ApplicationStateService.UnknownFreightIssueUpdateToSend != null && ApplicationStateService.UnknownFreightIssueUpdateToSend.Count() > 0) ||
                    (ApplicationStateService.DeleteUnknownFreightBarcodeToSend != null && ApplicationStateService.DeleteUnknownFreightBarcodeToSend.Count() > 0))
                {
                    return true;
                }

            }
            catch (System.Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return false;
        }
    }
}
