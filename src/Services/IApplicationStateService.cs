/*
 * Declares the contract for one shared state object that holds the signed-in driver, manifests,
 * stops, item and scan lists, configuration settings and several outgoing lists as settable
 * properties. It also exposes methods for polling, GPS updates, refresh, API sync, local reset and
 * cache writes. Every collection property has a public setter, so any holder of the interface can
 * replace a whole list rather than only edit it. Prism SubscriptionToken properties sit alongside
 * UnsubscribeEvents, so the tokens can be kept on the shared object.
 */
using TaldeNo.Models;
using Prism.Events;

namespace TaldeNo.Services
{
    public interface IApplicationStateService
    {
        DriverDetail SignedInDriverDetail { get; set; }

        List<DriverManifestDetail> DriverManifests { get; set; }

        DriverManifestDetail SelectedDriverManifest { get; set; }

        List<MobileStop> MobileStops { get; set; }

        DateTime LastSyncDateTime { get; set; }

        List<MobileStop> StopsToSend { get; set; }

        List<MobileStop> SentStops { get; set; }

        List<MobileImages> ImagesToSend { get; set; }

        MobileStopViewModel SelectedMobileStop { get; set; }

        List<ItemScanEvent> ItemScanEvents { get; set; }

        DateTime ManifestSyncDate { get; set; }

        DriverDetail GetDriverDetail();

        List <ConfigSettings> ConfigSettings { get; set; }

        /// <summary>
        /// isFromPage defaults to false, so callers that omit it pass false.
        /// </summary>
        Task<List<DriverMessageDetail>> GetDriverMessages(bool isFromPage = false);

        void StartPolling();

        void StopPolling();

        void StartGPSUpdate();

        void StopGPSUpdate();

        bool Refresh();

        /// <summary>
        /// isFromReset defaults to false; the Boolean result arrives asynchronously, unlike the
        /// synchronous Refresh above.
        /// </summary>
        Task<bool> FullRefresh(bool isFromReset = false);

        Task<bool> SyncWithApi();

        bool ResetLocalData();

        void UpdateStop(MobileStop mobileStop);        

        /// <summary>
        /// The flag is nullable, so it has a third state besides true and false, and callers must
        /// handle null explicitly instead of reading it as false.
        /// </summary>
        bool? IsWorkInOffline { get; set; }

        string ScannerName { get; set; }

        bool IsScannerConnect { get; set; }

        bool IsNewMessageAvailable { get; set; }
        void UpdateItemScanEvent(ItemScanEvent itemScanEvent);

        List <ItemScanEvent> ItemScanEventsToSend { get; set; }

        List <GpsLoggingData> GpsLoggingDataToSend { get; set; }

        /// <summary>
        /// Prism's Subscribe on a PubSubEvent returns a SubscriptionToken, so these settable
        /// properties let a token be stored and later handed back to Unsubscribe.
        /// </summary>
        SubscriptionToken StopChangeSubscriptionToken { get; set; }

        SubscriptionToken ScannerConnectSubscriptionToken { get; set; }

        SubscriptionToken BarCodeScanSubscriptionToken { get; set; }

        SubscriptionToken NewMessageSubscriptionToken { get; set; }

        void UnsubscribeEvents();

        List<ItemDetail> ItemsListToScan { get; set;}

        List<ItemDetail> ItemsToSend { get; set; }

        List<ItemDetail> DeleteItemsToSend { get; set; }
        List<UnknownFreightBarcode> DeleteUnknownFreightBarcodeToSend { get; set; }

        List<UnknownFreightIssue> UnknownFreightIssueUpdateToSend { get; set; }

        /// <summary>
        /// isConvertUnspecified defaults to true when the caller omits it.
        /// </summary>
        DateTime GetCurrentDateTime(bool isConvertUnspecified = true);

        void SaveStopToCache(MobileStop mobileStop);

        void SaveImageToCache(MobileImages image);

        Task<bool> UpdateCacheDataToServer();

        Task<List<ConfigSettings>> GetConfigSettings();

        double GetPictureQualityValue();
        /// <summary>
        /// These three message calls return a plain Task and drop any result, unlike their
        /// IDriverMessagesService counterparts, which return the nullable record; updateCache
        /// defaults to true.
        /// </summary>
        Task UpdateDriverMessageStatus(DriverMessageDetail driverMessageDetail, bool updateCache = true);

        Task AddDriverMessage(DriverMessageDetail driverMessageDetail, bool updateCache = true);
        Task AddDriverMessageImage(DriverMessageImages driverMessageImages, bool updateCache = true);
    }
}
