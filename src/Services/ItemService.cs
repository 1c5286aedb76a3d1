/*
 * Fetches today's item list from the backend when online, and otherwise reads the "MobileItemList"
 * cache, giving an empty list if that cache is missing. Online results are returned without being
 * written to that cache.
 */
using TaldeNo.Models;
using Microsoft.AppCenter.Crashes;

namespace TaldeNo.Services
{
    public class ItemService : IItemService
    {
        string ItemsEndApipoint = $"{App.APIEndPoint}/item?";

        public IApiService ApiService { get; }
        public ICacheService CacheService { get; }
        public IConnectivityService ConnectivityService { get; }

        public ItemService(IApiService apiService, ICacheService cacheService, IConnectivityService connectivityService)
        {
            ApiService = apiService;
            CacheService = cacheService;
            ConnectivityService = connectivityService;
        }

        public async Task<List<ItemDetail>> GetItemList()
        {
            // A request that throws is reported and answered with the cached list rather than an
            // error.
            if (ConnectivityService.IsOnline)
            {
                try
                {
                    // The device's local date in MM-dd-yyyy form is appended after the "?" already
                    // at the end of ItemsEndApipoint.
                    var queryParams = $"date={DateTime.Now.Date.ToString("MM-dd-yyyy")}";
                    string newEndPoint = $"{ItemsEndApipoint}" + queryParams;
                    return await ApiService.GetAsync<List<ItemDetail>>(newEndPoint);
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                    return GetCachedItems();
                }
            }
            else
            {
                return GetCachedItems();
            }
        }

        /// <summary>
        /// A missing entry becomes an empty list that is saved back, so the "MobileItemList" key
        /// exists after this call.
        /// </summary>
        public List<ItemDetail> GetCachedItems()
        {
            var itemList = CacheService.GetCacheByKey<List<ItemDetail>>("MobileItemList");
            if (itemList == null) itemList = new List<ItemDetail>();
            CacheService.SaveToCache<List<ItemDetail>>("MobileItemList", new List<ItemDetail>(itemList));

            return itemList;
        }

        public bool IsItemsCacheAvailable()
        {
            return CacheService.CacheAvailable("MobileItemList");
        }
    }
}
