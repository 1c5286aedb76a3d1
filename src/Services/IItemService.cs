/*
 * Declares an async item-list fetch plus synchronous cache check and read.
 */
using TaldeNo.Models;

namespace TaldeNo.Services
{
    public interface IItemService
    {
        Task<List<ItemDetail>?> GetItemList();

        bool IsItemsCacheAvailable();

        List<ItemDetail>? GetCachedItems();
    }
}
