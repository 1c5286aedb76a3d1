/*
 * Declares item-scan event calls. Async fetch, bulk update and add, where updateCache defaults to
 * true, sit beside synchronous cache checks, reads, inserts and removals that return bool or a
 * nullable list.
 */
using TaldeNo.Models;

namespace TaldeNo.Services
{
    public interface IItemScanEventService
    {
        Task<List<ItemScanEvent>?> GetScanItemsEvents();
        Task UpdateItemScans();

        Task<ItemScanEvent?> AddItemScanEvent(ItemScanEvent itemScanEvent, bool updateCache = true);

        bool RemoveScanItemFromCache(ItemScanEvent itemScanEvent);

        bool IsScanEventsCacheAvailable();

        List<ItemScanEvent>? GetCachedScanEvents();

        bool AddToItemScansCache(ItemScanEvent itemScanEvent);
    }
}
