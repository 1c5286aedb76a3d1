/*
 * Uploads data kept on the device while offline, such as stop updates, images, scan events, added
 * and deleted pieces, unknown freight issues, barcode deletions and GPS logs, and shows how much
 * is still waiting. The queues live in the shared application state service and are mirrored to
 * cache entries. The constructor reloads some of them from the cache and records pending and
 * remaining counts, which UpdateCacheStatus turns into a banner message and an availability flag.
 * The manual update command checks connectivity, offering retries, and then UpdateCacheData sends
 * each queue in turn, keeps only what the server did not accept and saves that back to the cache.
 * Navigation hooks carry the current stop, freight issue, piece list and scan type in and out of
 * the page.
 */
using TaldeNo.Models;
using TaldeNo.PubSubEvents;
using TaldeNo.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices.Sensors;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System.Text;
using System.Windows.Input;

namespace TaldeNo.ViewModels
{
    /// <summary>
    /// Each Pending count holds a queue's size when the view model is built. Its Remain twin starts
    /// equal and drops by one for each item the server accepts, so the failure summary can report
    /// how many were sent.
    /// </summary>
    public class UpdateCacheViewModel : BaseViewModel
    {
        /// <summary>
        /// Services are injected once through the constructor and exposed read-only.
        /// ApplicationStateService holds every upload queue this class reads and rewrites.
        /// </summary>
        public IApplicationStateService ApplicationStateService { get; }
        public IStopService StopService { get; }
        public IConnectivityService ConnectivityService { get; }
        public ICacheService CacheService { get; }
        public IItemScanEventService ItemScanEventService { get; }
        public IGeoLocationService GeoLocationService { get; }
        public IPageDialogService PageDialogService { get; }
        public IEventAggregator EventAggregator { get; }
        public IDriverMessagesService DriverMessagesService { get; }

        /// <summary>
        /// Flipped by the side drawer command; nothing else in this class writes it.
        /// </summary>
        bool _drawerStatus;
        public bool DrawerStatus
        {
            get => _drawerStatus;
            set => SetProperty(ref _drawerStatus, value);
        }

        /// <summary>
        /// Context handed in by the previous page under the "stop" key and handed on again when
        /// leaving. It is cleared on arrival when the key is absent.
        /// </summary>
        private MobileStop _stop;
        public MobileStop Stop
        {
            get => _stop;
            set => SetProperty(ref _stop, value);
        }

        /// <summary>
        /// Passed through navigation under the "FreightIssue" key. It is reset to null on each
        /// arrival before the key is read.
        /// </summary>
        private UnknownFreightIssue _unknownFreight;
        public UnknownFreightIssue UnknownFreightIssue
        {
            get => _unknownFreight;
            set => SetProperty(ref _unknownFreight, value);
        }

        /// <summary>
        /// Filled by GetGeoLocation only when a location comes back, so a failed lookup keeps the
        /// earlier value.
        /// </summary>
        private Location _itemDeliveryGeoLocation;

        public Location ItemDeliveryGeoLocation
        {
            get => _itemDeliveryGeoLocation;
            set => SetProperty(ref _itemDeliveryGeoLocation, value);
        }

        /// <summary>
        /// True while an upload pass runs. It is cleared when the pass finishes or fails, or when
        /// the popup is closed by command.
        /// </summary>
        private bool _isShowPopup;

        public bool IsShowPopup
        {
            get => _isShowPopup;
            set => SetProperty(ref _isShowPopup, value);
        }

        int _pendingScansCount;
        public int PendingScansCount
        {
            get => _pendingScansCount;
            set => SetProperty(ref _pendingScansCount, value);
        }

        int _remainScansCount;
        public int RemainScansCount
        {
            get => _remainScansCount;
            set => SetProperty(ref _remainScansCount, value);
        }

        int _pendingStopsCount;
        public int PendingStopsCount
        {
            get => _pendingStopsCount;
            set => SetProperty(ref _pendingStopsCount, value);
        }

        int _remainStopsCount;
        public int RemainStopsCount
        {
            get => _remainStopsCount;
            set => SetProperty(ref _remainStopsCount, value);
        }

        /// <summary>
        /// Combined total of queued added pieces and queued piece deletions.
        /// </summary>
        int _pendingItemsCount;
        public int PendingItemsCount
        {
            get => _pendingItemsCount;
            set => SetProperty(ref _pendingItemsCount, value);
        }

        int _remainItemsCount;
        public int RemainItemsCount
        {
            get => _remainItemsCount;
            set => SetProperty(ref _remainItemsCount, value);
        }

        int _pendingBadScansCount;
        public int PendingBadScansCount
        {
            get => _pendingBadScansCount;
            set => SetProperty(ref _pendingBadScansCount, value);
        }

        int _remainBadScansCount;
        public int RemainBadScansCount
        {
            get => _remainBadScansCount;
            set => SetProperty(ref _remainBadScansCount, value);
        }

        int _pendingImagesCount;
        public int PendingImagesCount
        {
            get => _pendingImagesCount;
            set => SetProperty(ref _pendingImagesCount, value);
        }

        int _remainImagesCount;
        public int RemainImagesCount
        {
            get => _remainImagesCount;
            set => SetProperty(ref _remainImagesCount, value);
        }

        /// <summary>
        /// Piece list passed through navigation under "ItemDetailList". It is null when the key is
        /// missing or holds another type.
        /// </summary>
        List<ItemDetail> _itemDetails;
        public List<ItemDetail> ItemDetails
        {
            get => _itemDetails;
            set => SetProperty(ref _itemDetails, value);
        }

        /// <summary>
        /// Read from the "ScanType" parameter with Convert.ToInt32, which yields 0 for a null
        /// value. It is passed back on leaving only when it is above 0.
        /// </summary>
        int _scanType;
        public int ScanType
        {
            get => _scanType;
            set => SetProperty(ref _scanType, value);
        }

        /// <summary>
        /// Set by UpdateCacheStatus. It is true when any of the stop, image, scan, added piece or
        /// deleted piece queues holds an entry.
        /// </summary>
        bool _isCacheDataAvailable;
        public bool IsCacheDataAvailable
        {
            get => _isCacheDataAvailable;
            set => SetProperty(ref _isCacheDataAvailable, value);
        }

        /// <summary>
        /// Built by UpdateCacheStatus from the Remain counts and empty until the constructor's
        /// first call.
        /// </summary>
        private string _pendingItemsMessage = "";

        public string PendingItemsMessage
        {
            get => _pendingItemsMessage;
            set => SetProperty(ref _pendingItemsMessage, value);
        }


        /// <summary>
        /// The concrete EventAggregator is stored in the read-only EventAggregator property, which
        /// OnNavigatedTo uses to subscribe to driver messages.
        /// </summary>
        public UpdateCacheViewModel(INavigationService navigationService,
            IApplicationStateService applicationStateService,
            ICacheService cacheService,
            IStopService stopService,
            IItemScanEventService itemScanEventService,
            IGeoLocationService geoLocationService,
            IPageDialogService pageDialogService,
            IConnectivityService connectivityService,
            EventAggregator eventAggregator,
            IDriverMessagesService driverMessagesService) : base(navigationService)
        {
            ApplicationStateService = applicationStateService;
            CacheService = cacheService;
            StopService = stopService;
            ItemScanEventService = itemScanEventService;
            GeoLocationService = geoLocationService;
            PageDialogService = pageDialogService;
            ConnectivityService = connectivityService;
            EventAggregator = eventAggregator;
            DriverMessagesService = driverMessagesService;

            // Starts false and is recomputed by the UpdateCacheStatus call at the end of the
            // constructor.
            IsCacheDataAvailable = false;

            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
            // Null-conditional reads keep a missing signed-in driver from throwing. With no
            // driver, the name becomes a single space and the manifest text reads "Manifest :
            // Pending".
            DriverInfo = $"{ApplicationStateService.SignedInDriverDetail?.FirstName} {ApplicationStateService.SignedInDriverDetail?.LastName}";
            DriverNumber = $"{ApplicationStateService.SignedInDriverDetail?.DriverNumber}" ?? "";
            DriverManifestInfo = "Manifest : " + (ApplicationStateService.SignedInDriverDetail?.ManifestNumber ?? "Pending");

            // A cached scan queue replaces whatever list the state service held, so scans saved to
            // the cache are counted and sent.
            if (CacheService.CacheAvailable("ItemScanEventsToSend"))
            {
                ApplicationStateService.ItemScanEventsToSend = CacheService.GetCacheByKey<List<ItemScanEvent>>("ItemScanEventsToSend");
            }

            // Pieces added or deleted offline are queued in the cache only, so they are reloaded
            // too; the uploads below save what is left of these lists over the cache.
            if (CacheService.CacheAvailable("StopItemsToSend"))
            {
                ApplicationStateService.ItemsToSend = CacheService.GetCacheByKey<List<ItemDetail>>("StopItemsToSend");
            }

            if (CacheService.CacheAvailable("DeletedStopItemsToSend"))
            {
                ApplicationStateService.DeleteItemsToSend = CacheService.GetCacheByKey<List<ItemDetail>>("DeletedStopItemsToSend");
            }

            // The condition passes when any one queue has entries, but the block reads Count on
            // all five lists. Each list must therefore be non-null whenever any one of them holds
            // data.
            if (ApplicationStateService.StopsToSend != null && ApplicationStateService.StopsToSend.Count > 0 ||
                ApplicationStateService.ImagesToSend != null && ApplicationStateService.ImagesToSend.Count > 0 ||
                ApplicationStateService.ItemScanEventsToSend != null && ApplicationStateService.ItemScanEventsToSend.Count > 0 ||
                ApplicationStateService.ItemsToSend != null && ApplicationStateService.ItemsToSend.Count > 0 ||
                ApplicationStateService.DeleteItemsToSend != null && ApplicationStateService.DeleteItemsToSend.Count > 0)
            {
                PendingStopsCount = ApplicationStateService.StopsToSend.Count;
                RemainStopsCount = ApplicationStateService.StopsToSend.Count;

                PendingImagesCount = ApplicationStateService.ImagesToSend.Count;
                RemainImagesCount = ApplicationStateService.ImagesToSend.Count;

                PendingScansCount = RemainScansCount = ApplicationStateService.ItemScanEventsToSend.Count;

                // Example: 3 queued added pieces and 2 queued deletions set both the Pending and
                // the Remain item counts to 5.
                RemainItemsCount = PendingItemsCount = ApplicationStateService.ItemsToSend.Count;
                RemainItemsCount = RemainItemsCount + ApplicationStateService.DeleteItemsToSend.Count;
                PendingItemsCount = PendingItemsCount + ApplicationStateService.DeleteItemsToSend.Count;
            }

            // GetGeoLocation is started without awaiting, so the constructor returns before
            // ItemDeliveryGeoLocation is filled.
            UpdateCacheStatus();
            GetGeoLocation();
        }

        /// <summary>
        /// Rebuilds the banner from the Remain counts and the flag from the queue lists. Each later
        /// category is appended after a comma, so Remain scans 2, stops 0 and pieces 1 give "Scans,
        /// Pieces". PendingItemsMessage is set even when nothing remains; IsCacheDataAvailable is
        /// what tells whether any queue still has data.
        /// </summary>
        void UpdateCacheStatus()
        {
            string message = "";
            if (RemainScansCount > 0)
            {
                message = "Scans";
            }
            if (RemainStopsCount > 0)
            {
                message = $"{(!string.IsNullOrEmpty(message) ? message + "," : "")} Stops";
            }
            if (RemainItemsCount > 0)
            {
                message = $"{(!string.IsNullOrEmpty(message) ? message + "," : "")} Pieces";
            }
            if (RemainImagesCount > 0)
            {
                message = $"{(!string.IsNullOrEmpty(message) ? message + "," : "")} Images";
            }
            if (RemainBadScansCount > 0)
            {
                message = $"{(!string.IsNullOrEmpty(message) ? message + "," : "")} Bad Scans";
            }
            PendingItemsMessage = $"You have Pending {message} that need to be uploaded. Places 'Connect and Update'";

            // Uses the lists rather than the counts, so the flag follows what is still queued
            // after an upload pass has filtered them.
            if (ApplicationStateService.StopsToSend != null && ApplicationStateService.StopsToSend.Count > 0 ||
               ApplicationStateService.ImagesToSend != null && ApplicationStateService.ImagesToSend.Count > 0 ||
               ApplicationStateService.ItemScanEventsToSend != null && ApplicationStateService.ItemScanEventsToSend.Count > 0 ||
               ApplicationStateService.ItemsToSend != null && ApplicationStateService.ItemsToSend.Count > 0 ||
               ApplicationStateService.DeleteItemsToSend != null && ApplicationStateService.DeleteItemsToSend.Count > 0)
            {
                IsCacheDataAvailable = true;
            }
            else IsCacheDataAvailable = false;
        }

        /// <summary>
        /// Awaits the location service and stores only a non-null result. The constructor does not
        /// use the returned value.
        /// </summary>
        async Task<Location> GetGeoLocation()
        {
            var location = await GeoLocationService.GetLocationAsync();
            if (location != null)
            {
                ItemDeliveryGeoLocation = location;
            }
            return location;
        }

        /// <summary>
        /// Copies the current page context into the outgoing parameters so the next page receives
        /// it. Each entry is added only when set, while IsNaviFromBack is added every time.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            var navigationMode = parameters.GetNavigationMode();
            if (Stop != null)
            {
                parameters.Add("stop", Stop);
            }
            if (UnknownFreightIssue != null)
            {
                parameters.Add("FreightIssue", UnknownFreightIssue);
            }
            if (ItemDetails != null)
            {
                parameters.Add("ItemDetailList", ItemDetails);
            }
            if (ScanType > 0)
            {
                parameters.Add("ScanType", ScanType);
            }

            parameters.Add("IsNaviFromBack", true);
        }


        /// <summary>
        /// Calls UnsubscribeEvents on the state service first. It then subscribes to
        /// DriverMessagesEvent and keeps the token on the state service.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            IsBusy = true;
            ApplicationStateService.UnsubscribeEvents();
            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
            ApplicationStateService.NewMessageSubscriptionToken = EventAggregator.GetEvent<DriverMessagesEvent>().Subscribe(UpdateNewMessageStatus);

            if (parameters["stop"] != null)
            {
                Stop = parameters["stop"] as MobileStop;
            }
            else Stop = null;

            UnknownFreightIssue = null;
            if (parameters["FreightIssue"] != null)
            {
                UnknownFreightIssue = parameters["FreightIssue"] as UnknownFreightIssue;
            }

            ItemDetails = parameters["ItemDetailList"] as List<ItemDetail>;
            ScanType = Convert.ToInt32(parameters["ScanType"]);

            // IsWorkInOffline acts as three states here: null is online, and false is the manual
            // mode chosen by cancelling the first connectivity dialog. A false value returns to
            // online as soon as connectivity is detected on arrival; true is left as it is.
            if (ApplicationStateService.IsWorkInOffline.HasValue)
            {
                if (!ApplicationStateService.IsWorkInOffline.Value)
                {
                    if (ConnectivityService.CheckConnectivity())
                    {
                        ApplicationStateService.IsWorkInOffline = null;
                    }
                }
            }
            // IsConnectionAvailable is true exactly when IsWorkInOffline holds a value, so it
            // marks manual mode, shown as "Manual"; null shows "ONLINE".
            IsConnectionAvailable = ApplicationStateService.IsWorkInOffline != null;
            ConnectivityStatusText = IsConnectionAvailable ? "Manual" : "ONLINE";
            // Refreshes the banner and flag from the current queues each time the page is shown.
            UpdateCacheStatus();
            IsBusy = false;
        }

        /// <summary>
        /// A new DelegateCommand is created on each read of the property.
        /// </summary>
        public ICommand UpdateManualCommand => new DelegateCommand(HandleUpdateManualButtonClick);
        /// <summary>
        /// Admins skip the unread message check; anyone else with a new message gets the
        /// open-messages alert and no upload. SignedInDriverDetail is dereferenced directly, so a
        /// signed-in driver is required.
        /// </summary>
        public async void HandleUpdateManualButtonClick()
        {
            if (ApplicationStateService.SignedInDriverDetail.IsAdmin != null && ApplicationStateService.SignedInDriverDetail.IsAdmin.Value) { }

            else if ((IsNewMessageAvailable || ApplicationStateService.IsNewMessageAvailable))
            {
                ShowOpenMessagesAlert(PageDialogService);
                return;
            }
            // With a connection, manual mode is cleared and the upload starts. UpdateCacheData is
            // async void, so this handler returns without waiting for it.
            if (ConnectivityService.CheckConnectivity())
            {
                IsConnectionAvailable = false;
                ApplicationStateService.IsWorkInOffline = null;
                UpdateCacheData();
            }
            else
            {
                // Try again loops: each pass checks connectivity and either uploads and ends, or
                // shows the dialog again. Cancel inside the loop ends it without changing the
                // offline state.
                bool isRetryOver = false;

                if (await PageDialogService.DisplayAlertAsync("Alert", "You do not seem to have a\u00A0internet connection available.\u00A0 You may have airplane mode enabled or not have WiFi access.\u00A0 You will need to fix that before I can connect.", "Try again", "Cancel and Exit"))
                {
                    while (!isRetryOver)
                    {
                        if (ConnectivityService.CheckConnectivity())
                        {
                            IsConnectionAvailable = false;
                            ApplicationStateService.IsWorkInOffline = null;
                            isRetryOver = true;
                            UpdateCacheData();
                        }
                        else
                        if (!await PageDialogService.DisplayAlertAsync("Alert", "You do not seem to have a\u00A0internet connection available.\u00A0 You may have airplane mode enabled or not have WiFi access.\u00A0 You will need to fix that before I can connect.", "Try again", "Cancel and Exit"))
                        {
                            isRetryOver = true;
                        }
                    }
                }
                else
                {
                    // Cancelling the first dialog switches to manual mode, which OnNavigatedTo
                    // undoes once a connection is seen on arrival.
                    IsConnectionAvailable = true;
                    ApplicationStateService.IsWorkInOffline = false;
                }
            }
        }

        /// <summary>
        /// Sends the queues in a fixed order: stops, images, scan events, piece deletions, unknown
        /// freight issues, freight barcode deletions, added pieces, then GPS data for non-admins.
        /// The first six are marked per item, filtered to unsent items and saved to their cache
        /// keys, so a later pass resends only the rest. Any exception jumps to the catch, which
        /// reports progress and can rerun this method.
        /// </summary>
        async void UpdateCacheData()
        {
            IsBusy = true;
            IsShowPopup = true;
            // Only the five main queues gate the pass. Freight issue, barcode and GPS queues are
            // sent only when one of those five has data.
            if (ApplicationStateService.StopsToSend != null && ApplicationStateService.StopsToSend.Count > 0 ||
                ApplicationStateService.ImagesToSend != null && ApplicationStateService.ImagesToSend.Count > 0 ||
                ApplicationStateService.ItemScanEventsToSend != null && ApplicationStateService.ItemScanEventsToSend.Count > 0 ||
                ApplicationStateService.ItemsToSend != null && ApplicationStateService.ItemsToSend.Count > 0 ||
                ApplicationStateService.DeleteItemsToSend != null && ApplicationStateService.DeleteItemsToSend.Count > 0)
            {
                try
                {
                    var isSyncDateStamped = false;

                    foreach (MobileStop stopToSend in ApplicationStateService.StopsToSend)
                    {
                        // Cleared first, so a stop leaves the queue only when its update in this
                        // pass succeeds.
                        stopToSend.IsServerUpdated = false;
                        // Reset for each stop. It is true only when this pass stamped
                        // DeliverySyncDate, so a failure undoes a stamp made in this pass but
                        // keeps one set earlier.
                        isSyncDateStamped = false;

                        // Delivered and exception stops get a sync timestamp before sending,
                        // unless one is already set.
                        if (stopToSend.Status is (int)Utils.StopStatus.Delivered or (int)Utils.StopStatus.StopException)
                        {
                            if (stopToSend.DeliverySyncDate is null)
                            {
                                stopToSend.DeliverySyncDate = ApplicationStateService.GetCurrentDateTime(isConvertUnspecified: true);
                                isSyncDateStamped = true;
                            }
                        }

                        // On success the stop is counted. Delivered or exception stops have the
                        // sync date taken again after the call and shown in yellow, for example
                        // "02:15 PM - Succeeded". The stop is then written back through
                        // UpdateStop.
                        if (await StopService.UpdateStop(stopToSend))
                        {
                            stopToSend.IsServerUpdated = true;
                            RemainStopsCount -= 1;

                            if (stopToSend.Status is (int)Utils.StopStatus.Delivered or (int)Utils.StopStatus.StopException)
                            {
                                stopToSend.ServerSyncDetailsColor = "#fff700";
                                stopToSend.DeliverySyncDate = ApplicationStateService.GetCurrentDateTime(isConvertUnspecified: true);
                                stopToSend.ServerSyncDetails = $"{stopToSend.DeliverySyncDate.Value.ToString("hh:mm tt")} - Succeeded";
                            }

                            ApplicationStateService.UpdateStop(stopToSend);
                        }
                        else
                        {
                            // A failure is recorded only while a connection still exists and only
                            // when this pass stamped the date. The attempt time and count are
                            // kept, the sync date is cleared for the next pass to stamp, and the
                            // text reads like "Failed-02:15 PM(2)" in red. Without a connection,
                            // the stop keeps its stamped date.
                            if (ConnectivityService.CheckConnectivity())
                            {
                                if ((stopToSend.Status is (int)Utils.StopStatus.Delivered or (int)Utils.StopStatus.StopException) && isSyncDateStamped)
                                {
                                    stopToSend.SyncTryingDate = ApplicationStateService.GetCurrentDateTime(isConvertUnspecified: true);
                                    stopToSend.SyncTryingCount += 1;
                                    stopToSend.DeliverySyncDate = null;
                                    stopToSend.ServerSyncDetails = $"Failed{(stopToSend.SyncTryingDate is null ? "" : $"-{stopToSend.SyncTryingDate.Value.ToString("hh:mm tt")}({stopToSend.SyncTryingCount})")}";
                                    stopToSend.ServerSyncDetailsColor = "#FF0000";

                                    ApplicationStateService.UpdateStop(stopToSend);
                                }
                            }
                        }
                    }

                    // Keeps only the stops not accepted and saves a new list copy under
                    // "StopsToSend"; the copy holds the same stop objects.
                    ApplicationStateService.StopsToSend = ApplicationStateService.StopsToSend.Where(x => x.IsServerUpdated == null || x.IsServerUpdated == false).ToList();
                    CacheService.SaveToCache<List<MobileStop>>("StopsToSend", new List<MobileStop>(ApplicationStateService.StopsToSend));



                    // An image leaves the queue only when its IsServerUpdated flag is true; each
                    // success here sets it.
                    foreach (MobileImages imagesToSend in ApplicationStateService.ImagesToSend)
                    {
                        if (await StopService.UpdateImage(imagesToSend))
                        {
                            RemainImagesCount -= 1;
                            imagesToSend.IsServerUpdated = true;
                        }
                    }
                    ApplicationStateService.ImagesToSend = ApplicationStateService.ImagesToSend.Where(x => x.IsServerUpdated == null || x.IsServerUpdated == false).ToList();
                    CacheService.SaveToCache<List<MobileImages>>("ImagesToSend", new List<MobileImages>(ApplicationStateService.ImagesToSend));



                    // A scan counts as sent when the returned event has an Id above 0. It is then
                    // also removed from the scan cache through the scan service, and the filtered
                    // list is saved again below.
                    foreach (ItemScanEvent itemScanEventToSend in ApplicationStateService.ItemScanEventsToSend)
                    {
                        itemScanEventToSend.IsServerUpdated = false;
                        var addedScanEvent = await ItemScanEventService.AddItemScanEvent(itemScanEventToSend, false);
                        if (addedScanEvent.Id > 0)
                        {
                            RemainScansCount -= 1;
                            itemScanEventToSend.IsServerUpdated = true;
                            ItemScanEventService.RemoveScanItemFromCache(itemScanEventToSend);
                        }
                    }
                    ApplicationStateService.ItemScanEventsToSend = ApplicationStateService.ItemScanEventsToSend.Where(x => x.IsServerUpdated == null || x.IsServerUpdated == false).ToList();
                    CacheService.SaveToCache<List<ItemScanEvent>>("ItemScanEventsToSend", new List<ItemScanEvent>(ApplicationStateService.ItemScanEventsToSend));

                    // Deleted pieces use the plain IsUpdatedToServer flag. Those whose delete call
                    // fails stay in "DeletedStopItemsToSend".
                    foreach (ItemDetail item in ApplicationStateService.DeleteItemsToSend)
                    {
                        item.IsUpdatedToServer = false;
                        if (await StopService.DeletePiece(item))
                        {
                            RemainItemsCount -= 1;
                            item.IsUpdatedToServer = true;
                        }
                    }
                    ApplicationStateService.DeleteItemsToSend = ApplicationStateService.DeleteItemsToSend.Where(x => !x.IsUpdatedToServer).ToList();
                    CacheService.SaveToCache<List<ItemDetail>>("DeletedStopItemsToSend", new List<ItemDetail>(ApplicationStateService.DeleteItemsToSend));

                    #region Unknown freight issues update and delete barcode
                    // Entries already marked are dropped, and the cache is saved before sending.
                    // An issue accepted in a pass that later threw is therefore not sent again.
                    ApplicationStateService.UnknownFreightIssueUpdateToSend = ApplicationStateService.UnknownFreightIssueUpdateToSend.Where(x => !x.IsUpdatedToServer).ToList();
                    CacheService.SaveToCache<List<UnknownFreightIssue>>("UnknownFreightIssueUpdateToSend", new List<UnknownFreightIssue>(ApplicationStateService.UnknownFreightIssueUpdateToSend));

                    foreach (var item in ApplicationStateService.UnknownFreightIssueUpdateToSend)
                    {
                        item.IsUpdatedToServer = false;
                        // An Id of 0 or less means the issue has no server record yet, so it is
                        // added; otherwise only its status is updated. An add succeeds on a
                        // returned Id above 0, and an update on any non-null result.
                        if (item.Id <= 0)
                        {
                            var unknownFreightIssueresult = await DriverMessagesService.AddUnknownFreightIssue(unknownFreightIssue: item, updateCache: true);
                            if (unknownFreightIssueresult.Id > 0)
                            {
                                item.IsUpdatedToServer = true;
                            }
                        }
                        else
                        {
                            var isUpdated = await DriverMessagesService.UpdateUnknownFreightIssueStatus(unknownFreightIssue: item, updateCache: true);
                            if (isUpdated != null)
                            {
                                item.IsUpdatedToServer = true;
                            }
                        }
                    }
                    ApplicationStateService.UnknownFreightIssueUpdateToSend = ApplicationStateService.UnknownFreightIssueUpdateToSend.Where(x => !x.IsUpdatedToServer).ToList();
                    CacheService.SaveToCache<List<UnknownFreightIssue>>("UnknownFreightIssueUpdateToSend", new List<UnknownFreightIssue>(ApplicationStateService.UnknownFreightIssueUpdateToSend));

                    // Uses the same pre-filter as the freight issues. Each barcode deletion is
                    // then sent and kept only if the call returns false.
                    ApplicationStateService.DeleteUnknownFreightBarcodeToSend = ApplicationStateService.DeleteUnknownFreightBarcodeToSend.Where(x => !x.IsUpdatedToServer).ToList();
                    CacheService.SaveToCache<List<UnknownFreightBarcode>>("DeleteUnknownFreightBarcodeToSend", new List<UnknownFreightBarcode>(ApplicationStateService.DeleteUnknownFreightBarcodeToSend));

                    foreach (var item in ApplicationStateService.DeleteUnknownFreightBarcodeToSend)
                    {
                        item.IsUpdatedToServer = false;
                        var isDeleted = await DriverMessagesService.DeletePiece(freightBarcode: item);
                        if (isDeleted)
                        {
                            item.IsUpdatedToServer = true;
                        }
                    }
                    ApplicationStateService.DeleteUnknownFreightBarcodeToSend = ApplicationStateService.DeleteUnknownFreightBarcodeToSend.Where(x => !x.IsUpdatedToServer).ToList();
                    CacheService.SaveToCache<List<UnknownFreightBarcode>>("DeleteUnknownFreightBarcodeToSend", new List<UnknownFreightBarcode>(ApplicationStateService.DeleteUnknownFreightBarcodeToSend));
                    #endregion

                    // Only pieces with Id 0 that were load scanned go to AddNewPieces, in one
                    // call. On success the whole queue is emptied, including pieces outside that
                    // filter, and the cache entry is overwritten with an empty list only if the
                    // key already exists.
                    if (ApplicationStateService.ItemsToSend.Count() > 0)
                    {
                        var addPiecesResult = await StopService.AddNewPieces(ApplicationStateService.ItemsToSend.Where(x => x.Id == 0 && x.IsLoadScanned).ToList());
                        if (addPiecesResult)
                        {
                            ApplicationStateService.ItemsToSend = new List<ItemDetail>();
                            // The added pieces are cleared, so only the deleted pieces that failed
                            // above remain.
                            RemainItemsCount = ApplicationStateService.DeleteItemsToSend.Count;
                            if (CacheService.CacheAvailable("StopItemsToSend"))
                            {
                                CacheService.SaveToCache("StopItemsToSend", new List<ItemDetail>());
                            }
                        }
                    }

                    // GPS logs are posted only for non-admin drivers, in one call. The queue and
                    // its cache entry are emptied only when the post succeeds.
                    if (ApplicationStateService.SignedInDriverDetail.IsAdmin == null || ApplicationStateService.SignedInDriverDetail.IsAdmin.Value == false)
                    {
                        if (ApplicationStateService.GpsLoggingDataToSend.Count() > 0)
                        {
                            var isPosted = await StopService.PostDriverGPSData(ApplicationStateService.GpsLoggingDataToSend);
                            if (isPosted)
                            {
                                ApplicationStateService.GpsLoggingDataToSend = new List<GpsLoggingData>();
                                if (CacheService.CacheAvailable("GpsLoggingDataToSend"))
                                {
                                    CacheService.SaveToCache("GpsLoggingDataToSend", new List<GpsLoggingData>());
                                }
                            }
                        }
                    }

                    IsShowPopup = false;
                    IsBusy = false;
                    // If manual mode is set when the pass ends, the driver is asked whether to go
                    // online; Yes clears it.
                    if (ApplicationStateService.IsWorkInOffline != null)
                    {
                        if (await PageDialogService.DisplayAlertAsync("Alert", "Would you like to go online mode?", "Yes", "No"))
                        {
                            IsConnectionAvailable = false;
                            ApplicationStateService.IsWorkInOffline = null;
                        }
                    }
                    UpdateCacheStatus();
                }
                catch
                {
                    // Filters the four main queues to unsent items, so a retry resends only the
                    // rest. The cache keeps whatever was last saved for each key.
                    ApplicationStateService.StopsToSend = ApplicationStateService.StopsToSend.Where(x => x.IsServerUpdated == null || x.IsServerUpdated == false).ToList();
                    ApplicationStateService.ImagesToSend = ApplicationStateService.ImagesToSend.Where(x => x.IsServerUpdated == null || x.IsServerUpdated == false).ToList();
                    ApplicationStateService.ItemScanEventsToSend = ApplicationStateService.ItemScanEventsToSend.Where(x => x.IsServerUpdated == null || x.IsServerUpdated == false).ToList();
                    ApplicationStateService.DeleteItemsToSend = ApplicationStateService.DeleteItemsToSend.Where(x => !x.IsUpdatedToServer).ToList();

                    // Lists each category that still has items as its total, then the number sent:
                    // Pending 5 stops with Remain 2 gives "5 stops of 3".
                    StringBuilder remainingDatastrBuilder = new StringBuilder();
                    if (PendingStopsCount > 0 && RemainStopsCount > 0)
                    {
                        remainingDatastrBuilder.Append($"{PendingStopsCount} stops of {PendingStopsCount - RemainStopsCount}\n");
                    }
                    if (PendingScansCount > 0 && RemainScansCount > 0)
                    {
                        remainingDatastrBuilder.Append($"{PendingScansCount} scans of {PendingScansCount - RemainScansCount}\n");
                    }
                    if (PendingItemsCount > 0 && RemainItemsCount > 0)
                    {
                        remainingDatastrBuilder.Append($"{PendingItemsCount} items of {PendingItemsCount - RemainItemsCount}\n");
                    }
                    if (PendingBadScansCount > 0 && RemainBadScansCount > 0)
                    {
                        remainingDatastrBuilder.Append($"{PendingBadScansCount} badscan of {PendingBadScansCount - RemainBadScansCount}\n");
                    }
                    if (PendingImagesCount > 0 && RemainImagesCount > 0)
                    {
                        remainingDatastrBuilder.Append($"{PendingImagesCount} Images of {PendingImagesCount - RemainImagesCount}\n");
                    }

                    // Ends the retry loop once a connection is found or the driver cancels.
                    var isRetryOver = false;
                    IsShowPopup = false;
                    IsBusy = false;

                    UpdateCacheStatus();

                    // Try again reruns UpdateCacheData, without awaiting, once a connection is
                    // found. The Pending counts are not reset, so Remain keeps falling from where
                    // this pass stopped and the summary stays relative to the first totals.
                    if (await PageDialogService.DisplayAlertAsync("Alert", remainingDatastrBuilder.ToString(), "Try again", "Cancel and Exit"))
                    {
                        while (!isRetryOver)
                        {
                            if (ConnectivityService.CheckConnectivity())
                            {
                                isRetryOver = true;
                                UpdateCacheData();
                            }
                            else
                            if (!await PageDialogService.DisplayAlertAsync("Alert", "You do not seem to have a\u00A0internet connection available.\u00A0 You may have airplane mode enabled or not have WiFi access.\u00A0 You will need to fix that before I can connect.", "Try again", "Cancel and Exit"))
                            {
                                isRetryOver = true;
                            }
                        }
                    }
                }
            }
            else
            {
                // With no queued data, the busy state and popup are cleared and the driver is told
                // there is nothing to send.
                IsShowPopup = false;
                IsBusy = false;
                await PageDialogService.DisplayAlertAsync("Alert", "There is no pending data update to the server.", "Okay");
            }

        }

        public ICommand GoBackCommand => new DelegateCommand(HandleGoBackButtonClick);
        /// <summary>
        /// Starts the back navigation without awaiting the returned task.
        /// </summary>
        public void HandleGoBackButtonClick()
        {
            NavigationService.GoBackAsync();
        }

        public ICommand ClosePopupCommand => new DelegateCommand(ClosePopupClick);
        /// <summary>
        /// Refreshes the banner before hiding the popup, so the counts lowered during an upload are
        /// shown.
        /// </summary>
        public void ClosePopupClick()
        {
            UpdateCacheStatus();
            IsShowPopup = false;
            IsBusy = false;
        }

        public ICommand OpenMessagesUICommand => new DelegateCommand(HandleOpenMessagesUIClick);
        /// <summary>
        /// Passes the stop and freight issue to the messages page even when they are null, unlike
        /// OnNavigatedFrom. It holds the busy flag until navigation completes.
        /// </summary>
        public async void HandleOpenMessagesUIClick()
        {
            IsBusy = true;
            var navparam = new NavigationParameters();
            navparam.Add("stop", Stop);
            navparam.Add("FreightIssue", UnknownFreightIssue);
            await NavigationService.NavigateAsync(PageUris.DriverMessagesPagePageUri, navparam);
            IsBusy = false;
        }

        public ICommand ToggleSideDrawerCommand => new DelegateCommand(HandleToggleSideDrawerClick);
        /// <summary>
        /// Each call inverts DrawerStatus, which opens or closes the side drawer bound to it.
        /// </summary>
        public void HandleToggleSideDrawerClick()
        {
            DrawerStatus = !DrawerStatus;
        }

    }
}
