/*
 * Declares string-keyed cache access through generic save, fetch and list-append, per-key and full
 * clears, an async secure-storage read, and a sync step that takes the application state service.
 */
using TaldeNo.Helpers;
using TaldeNo.Models;

namespace TaldeNo.Services
{
    public interface ICacheService
    {
        bool CacheAvailable(string key);

        bool ClearCache();

        T? GetCacheByKey<T>(string key);

        bool ClearCacheByKey(string key);

        bool SaveToCache<T>(string key, T objectToCache);

        Task<string?> GetSecureStorageByKey(string key);

        bool AddToCachedList<T>(string key, T objectToCache);

        bool UpdateDataFromPhoneToServer(IApplicationStateService applicationStateService);


    }
}
