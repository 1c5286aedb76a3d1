/*
 * Declares stop operations that mix synchronous cache reads with async API calls. These cover stop
 * fetch, stop and image updates, piece add and delete, exception codes, config settings, GPS
 * posting, pro-number validation and terminals.
 */
using TaldeNo.Models;

namespace TaldeNo.Services
{
    public interface IStopService
    {
        bool IsStopsCacheAvailable();

        List<MobileStop>? GetCachedStops(string driverNumber, string? manifest_number = null);

        /// <summary>
        /// The explicit public modifier is allowed on interface members and changes nothing; every
        /// filter and the refresh flag are optional.
        /// </summary>
        public Task<List<MobileStop>?> GetStopsFromApi(string driverNumber, int? manifest_id = null, string? manifest_number = null, bool refresh = false);

        Task GetExceptionCodes();

        Task<bool> UpdateStop(MobileStop stop);

        Task<bool> UpdateImage(MobileImages image);

        Task<bool> AddNewPieces(List<ItemDetail> itemDetails);

        Task<bool> DeletePiece(ItemDetail itemDetail);

        Task<bool> AddStopItemsToSendCache(List<ItemDetail> itemDetails);
        
        bool AddDeletedStopItemsToSendCache(ItemDetail itemDetail);

        Task<List<ConfigSettings>> GetConfigSettings();

        /// <summary>
        /// Like DeletePiece on the messages service, this returns a nullable Task, so a null check
        /// must come before awaiting.
        /// </summary>
        Task<bool>? PostDriverGPSData(List<GpsLoggingData> gpsLoggingDatas);

        Task<string?> StopProNumberValidation(string pronumber);

        Task<List<TerminalDetail>?> GetTerminals(int driver_id);
    }
}
