/*
 * Holds the signed-in driver's session state in memory (driver, manifests, stops, items, scan
 * events, messages and config), together with queues of changes made on the device that still have
 * to reach the server. StartPolling starts dispatcher timers that fire every minute. One runs
 * Refresh, which on a background task drains each queue in turn, then pulls stops through
 * SyncWithApi and reloads exception codes and config. Another posts the GPS position for non-admin
 * drivers, and a third polls driver messages and raises a local notification. Each queue is
 * persisted through ICacheService under its own string key, and its Send method reloads it, posts
 * it and saves back what the server did not accept. Bool flags make a stop, image, scan or sync
 * pass return early while an earlier one is still marked running, and MobileStops is locked while
 * entries are replaced or merged.
 */
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using TaldeNo.Models;
using TaldeNo.PubSubEvents;
using Newtonsoft.Json;
using Plugin.LocalNotification;
using Plugin.LocalNotification.AndroidOption;
using Prism.Events;


namespace TaldeNo.Services
{
    public class ApplicationStateService : IApplicationStateService
    {
        #region Constructor

        public ApplicationStateService(IEventAggregator eventAggregator,
            IStopService stopService, ICacheService cacheService,
            IItemScanEventService itemScanEventService, IGeoLocationService geoLocationService,
            IDriverMessagesService driverMessagesService)
        {
            EventAggregator = eventAggregator;
            StopService = stopService;
            CacheService = cacheService;
            ItemScanEventService = itemScanEventService;
            GeoLocationService = geoLocationService;
            DriverMessagesService = driverMessagesService;
            // Neither load is awaited and both tasks are discarded, so the constructor returns
            // before ConfigSettings is filled. The property keeps the empty list from its field
            // initializer until the service answers.
            GetConfigSettings();
            StopService.GetExceptionCodes();
        }

        #endregion

        #region Private Variables

        private DriverDetail? _signedInDriverDetail;
        private List<DriverManifestDetail>? _driverManifests;
        private DriverManifestDetail? _selectedDriverManifest;
        /// <summary>
        /// Created up front because UpdateStop and SyncWithApi lock on this list, and a lock on a
        /// null reference throws ArgumentNullException.
        /// </summary>
        private List<MobileStop>? _mobileStops = new List<MobileStop>();
        private List<ConfigSettings>? _configSettings = new List<ConfigSettings>();
        private List<DriverMessageDetail>? _driverMessageDetail = new List<DriverMessageDetail>();
        public MobileStopViewModel _selectedMobileStop;
        /// <summary>
        /// Left null here; the StopsToSend getter replaces null with a new list, so callers never
        /// see null through the property.
        /// </summary>
        private List<MobileStop>? _stopsToSend;
        private List<MobileStop>? _sentStops = new List<MobileStop>();
        private List<MobileImages>? _imagesToSend;
        private SubscriptionToken? _stopChangeSubscriptionToken;
        /// <summary>
        /// Inside this class it is set only by SyncWithApi, and only when the server returned at
        /// least one stop.
        /// </summary>
        private DateTime _lastSyncDateTime;
        private bool _isOnline;
        public DateTime _manifestSyncDate;
        /// <summary>
        /// Null and false both mean online mode: Refresh, ResetLocalData and FullRefresh send only
        /// in those cases, and FullRefresh resets it to null.
        /// </summary>
        private bool? _isWorkInOffline;
        private string? _scannerName;
        private bool _isScannerConnect;
        private bool _isNewMessageAvailable;
        /// <summary>
        /// Scan events keyed by ItemDetailId plus ScanTypeId. SyncWithApi replaces an entry with
        /// the same pair, while UpdateItemScanEvent adds one only when the pair is absent.
        /// </summary>
        private List<ItemScanEvent>? _itemScanEvents = new List<ItemScanEvent>();
        private SubscriptionToken? _scannerConnectSubscriptionToken;
        private SubscriptionToken? _barCodeScanSubscriptionToken;
        private SubscriptionToken? _newMessageSubscriptionToken;
        /// <summary>
        /// Items keyed by Barcode plus StopDetailId; SyncWithApi swaps a matching entry for the
        /// server copy.
        /// </summary>
        private List<ItemDetail>? _itemsList = new List<ItemDetail>();
        /// <summary>
        /// Replaced by the ItemScanEventsToSend cache entry on every SendScansToSend pass in which
        /// that entry exists.
        /// </summary>
        private List<ItemScanEvent>? _itemScanEventsToSend = new List<ItemScanEvent>();
        /// <summary>
        /// For GPS data, new items, deleted items, unknown freight issues and deleted unknown
        /// freight barcodes, the Send methods read the cache only when the in-memory list is empty,
        /// so a non-empty in-memory list takes precedence over the cached one.
        /// </summary>
        private List<GpsLoggingData>? _gpsLoggingDataToSend = new List<GpsLoggingData>();
        private List<ItemDetail>? _itemsListToScan = new List<ItemDetail>();
        private List<ItemDetail>? _itemsToSend = new List<ItemDetail>();
        private List<ItemDetail>? _deleteItemsToSend = new List<ItemDetail>();
        private List<UnknownFreightBarcode>? _deleteUnknownFreightBarcodeToSend = new List<UnknownFreightBarcode>();
        private List<UnknownFreightIssue>? _unknownFreightIssueUpdateToSend = new List<UnknownFreightIssue>();
        /// <summary>
        /// One guard per pass. Refresh, the stop, image and scan sends, and SyncWithApi each return
        /// early while their flag is set, and the send and sync methods clear it on every return
        /// after setting it, including in their catch blocks.
        /// </summary>
        private bool IsProcessRefreshRun;
        private bool IsProcessStopsRun;
        private bool IsProcessImagesRun;
        private bool IsProcessScansRun;
        private bool IsSyncStopsRun;

        #endregion

        #region Public Properties

        public DriverDetail? SignedInDriverDetail
        {
            get { return _signedInDriverDetail; }
            set { _signedInDriverDetail = value; }
        }

        public List<DriverManifestDetail>? DriverManifests
        {
            get { return _driverManifests; }
            set { _driverManifests = value; }
        }

        public DriverManifestDetail? SelectedDriverManifest
        {
            get { return _selectedDriverManifest; }
            set { _selectedDriverManifest = value; }
        }

        public List<MobileStop>? MobileStops
        {
            get { return _mobileStops; }
            set { _mobileStops = value; }
        }

        public List<ConfigSettings>? ConfigSettings
        {
            get { return _configSettings; }
            set { _configSettings = value; }
        }

        public List<DriverMessageDetail>? DriverMessageDetail
        {
            get { return _driverMessageDetail; }
            set { _driverMessageDetail = value; }
        }

        public MobileStopViewModel SelectedMobileStop
        {
            get { return _selectedMobileStop; }
            set { _selectedMobileStop = value; }
        }

        public DateTime ManifestSyncDate
        {
            get { return _manifestSyncDate; }
            set { _manifestSyncDate = value; }
        }

        public bool IsOnline
        {
            get { return _isOnline; }
            set { _isOnline = value; }
        }

        public bool? IsWorkInOffline
        {
            get { return _isWorkInOffline; }
            set { _isWorkInOffline = value; }
        }

        /// <summary>
        /// The ??= operator assigns a new list when the field is null, for example after the setter
        /// stored a null read from cache, so this getter never returns null.
        /// </summary>
        public List<MobileStop> StopsToSend
        {
            get { return _stopsToSend ??= new List<MobileStop>(); }
            set { _stopsToSend = value; }
        }

        public List<MobileStop>? SentStops
        {
            get { return _sentStops ??= new List<MobileStop>(); }
            set { _sentStops = value; }
        }

        public List<MobileImages> ImagesToSend
        {
            get { return _imagesToSend ??= new List<MobileImages>(); }
            set { _imagesToSend = value; }
        }

        public SubscriptionToken StopChangeSubscriptionToken
        {
            get { return _stopChangeSubscriptionToken; }
            set { _stopChangeSubscriptionToken = value; }
        }

        public DateTime LastSyncDateTime
        {
            get { return _lastSyncDateTime; }
            set { _lastSyncDateTime = value; }
        }

        public string? ScannerName
        {
            get { return _scannerName; }
            set { _scannerName = value; }
        }

        public bool IsScannerConnect
        {
            get { return _isScannerConnect; }
            set { _isScannerConnect = value; }
        }

        public bool IsNewMessageAvailable
        {
            get { return _isNewMessageAvailable; }
            set { _isNewMessageAvailable = value; }
        }

        public List<ItemScanEvent>? ItemScanEvents
        {
            get { return _itemScanEvents; }
            set { _itemScanEvents = value; }
        }

        public SubscriptionToken ScannerConnectSubscriptionToken
        {
            get { return _scannerConnectSubscriptionToken; }
            set { _scannerConnectSubscriptionToken = value; }
        }

        public List<ItemDetail> ItemsList
        {
            get { return _itemsList; }
            set { _itemsList = value; }
        }

        public List<ItemScanEvent>? ItemScanEventsToSend
        {
            get { return _itemScanEventsToSend; }
            set { _itemScanEventsToSend = value; }
        }

        public List<GpsLoggingData>? GpsLoggingDataToSend
        {
            get { return _gpsLoggingDataToSend; }
            set { _gpsLoggingDataToSend = value; }
        }

        public IGeoLocationService GeoLocationService { get; }
        /// <summary>
        /// The timers come from the application dispatcher, so Tick runs on the UI thread; each
        /// handler hands its work to Task.Run.
        /// </summary>
        public IDispatcherTimer? GPSUpdateTimer { get; set; }

        public IDispatcherTimer? StopsPullingTimer { get; set; }
        public IDispatcherTimer? DriverMessagesPullTimer { get; set; }

        public IEventAggregator EventAggregator { get; }

        public SubscriptionToken BarCodeScanSubscriptionToken
        {
            get { return _barCodeScanSubscriptionToken; }
            set { _barCodeScanSubscriptionToken = value; }
        }


        public SubscriptionToken NewMessageSubscriptionToken
        {
            get { return _newMessageSubscriptionToken; }
            set { _newMessageSubscriptionToken = value; }
        }

        public List<ItemDetail> ItemsListToScan
        {
            get { return _itemsListToScan; }
            set { _itemsListToScan = value; }
        }

        public List<ItemDetail>? ItemsToSend
        {
            get { return _itemsToSend; }
            set { _itemsToSend = value; }
        }

        public List<ItemDetail>? DeleteItemsToSend
        {
            get { return _deleteItemsToSend; }
            set { _deleteItemsToSend = value; }
        }

        public List<UnknownFreightBarcode>? DeleteUnknownFreightBarcodeToSend
        {
            get { return _deleteUnknownFreightBarcodeToSend; }
            set { _deleteUnknownFreightBarcodeToSend = value; }
        }

        public List<UnknownFreightIssue>? UnknownFreightIssueUpdateToSend
        {
            get { return _unknownFreightIssueUpdateToSend; }
            set { _unknownFreightIssueUpdateToSend = value; }
        }

        #endregion

        #region Public Methods

        public IStopService StopService { get; }
        public ICacheService CacheService { get; }
        public IItemScanEventService ItemScanEventService { get; }
        public IDriverMessagesService DriverMessagesService { get; }

        /// <summary>
        /// Replaces the stop-pull timer. Any old timer is stopped first so two never tick together,
        /// and a new timer is created rather than the old one restarted.
        /// </summary>
        public void StartPolling()
        {
            if (StopsPullingTimer != null)
            {
                StopsPullingTimer.Stop();
            }

            StopsPullingTimer = Application.Current.Dispatcher.CreateTimer();
            StopsPullingTimer.Interval = TimeSpan.FromMinutes(1);
            // Each minute, Refresh is queued on the thread pool and its bool result is discarded.
            // Refresh itself skips the tick while the previous pass still holds
            // IsProcessRefreshRun.
            StopsPullingTimer.Tick += (s, e) =>
            {
                _ = Task.Run(Refresh);
            };

            StopsPullingTimer.Start();
            // Starting the GPS timer also starts the driver message timer and polls messages once.
            // Exception codes and config are then reloaded without being awaited.
            StartGPSUpdate();
            StopService.GetExceptionCodes();
            GetConfigSettings();
        }

        /// <summary>
        /// Only stops the timers and keeps them; the next StartPolling or StartGPSUpdate replaces
        /// them with new ones.
        /// </summary>
        public void StopPolling()
        {
            // Stop the timer if it is running
            if (StopsPullingTimer != null)
            {
                StopsPullingTimer.Stop();
            }

            if (DriverMessagesPullTimer != null)
            {
                DriverMessagesPullTimer.Stop();
            }

            StopGPSUpdate();
        }

        /// <summary>
        /// Start the GPS Update Timer
        /// </summary>
        public void StartGPSUpdate()
        {
            // Uses the same replace-and-start pattern as the stop timer. One-minute ticks queue
            // PostDriverGPSLocation, which is async void, so the queued task ends at its first
            // await and any later error stays inside that method.
            if (GPSUpdateTimer != null)
            {
                GPSUpdateTimer.Stop();
            }

            GPSUpdateTimer = Application.Current.Dispatcher.CreateTimer();
            GPSUpdateTimer.Interval = TimeSpan.FromMinutes(1);
            GPSUpdateTimer.Tick += (s, e) =>
            {
                _ = Task.Run(PostDriverGPSLocation);
            };
            GPSUpdateTimer.Start();
            if (DriverMessagesPullTimer != null)
            {
                DriverMessagesPullTimer.Stop();
            }

            // The message timer is created here rather than in StartPolling, so calling
            // StartGPSUpdate alone also restarts message polling.
            DriverMessagesPullTimer = Application.Current.Dispatcher.CreateTimer();
            DriverMessagesPullTimer.Interval = TimeSpan.FromSeconds(60);
            DriverMessagesPullTimer.Tick += (s, e) =>
            {
                // The task returned by GetDriverMessages is not awaited inside this lambda; that
                // method handles its own errors.
                _ = Task.Run(async () =>
                    {
                        GetDriverMessages();
                    }
                );
            };
            DriverMessagesPullTimer.Start();
            // The first poll runs right away, on the calling thread up to its first await, so
            // IsNewMessageAvailable is set without waiting sixty seconds.
            GetDriverMessages();
        }

        /// <summary>
        /// Stops both timers that StartGPSUpdate created; the stop-pull timer keeps running.
        /// </summary>
        public void StopGPSUpdate()
        {
            // Stop the timer if it is running
            if (GPSUpdateTimer != null)
            {
                GPSUpdateTimer.Stop();
            }

            if (DriverMessagesPullTimer != null)
            {
                DriverMessagesPullTimer.Stop();
            }
        }

        /// <summary>
        /// Posts one position as a single-element batch for drivers whose IsAdmin is null or false;
        /// admins post nothing. If the post reports failure, the point joins GpsLoggingDataToSend
        /// and a copy of the whole queue is saved under that key for SendGPSDataToSend. A null
        /// location skips the post, and any exception, including one from a null
        /// SignedInDriverDetail, is caught and dropped without reporting.
        /// </summary>
        public async void PostDriverGPSLocation()
        {
            try
            {
                if (!SignedInDriverDetail.IsAdmin.HasValue || !SignedInDriverDetail.IsAdmin.Value)
                {
                    var location = await GeoLocationService.GetLocationAsync();
                    if (location != null)
                    {
                        // DeviceLocalTime is local wall time cut to whole seconds with an
                        // Unspecified kind, while CreatedAtUtc carries the full UTC instant. The
                        // two therefore differ by the device's UTC offset plus the dropped
                        // fraction of a second.
                        var gpsLog = new GpsLoggingData()
                        {
                            DriverId = SignedInDriverDetail.Id,
                            GeoLat = (decimal)location.Latitude,
                            GeoLong = (decimal)location.Longitude,
                            DeviceLocalTime = GetCurrentDateTime(true),
                            DriverManifestId = SignedInDriverDetail.ManifestId,
                            CreatedAtUtc =  DateTime.UtcNow
                        };
                        var logs = new List<GpsLoggingData>();
                        logs.Add(gpsLog);
                        var result = await StopService.PostDriverGPSData(logs);
                        if (!result)
                        {
                            GpsLoggingDataToSend.Add(gpsLog);
                            CacheService.SaveToCache("GpsLoggingDataToSend",
                                new List<GpsLoggingData>(GpsLoggingDataToSend));
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Blocks on SecureStorage through .Result and deserializes the JSON stored under
        /// driverDetail; it does not assign SignedInDriverDetail. If reading or deserializing
        /// throws, the error goes to Crashes.TrackError and the in-memory SignedInDriverDetail is
        /// returned instead.
        /// </summary>
        public DriverDetail? GetDriverDetail()
        {
            try
            {
                return JsonConvert.DeserializeObject<DriverDetail?>(SecureStorage.GetAsync("driverDetail").Result);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            return SignedInDriverDetail;
        }


        /// <summary>
        /// Returns true whenever no synchronous exception occurs, including when a pass is already
        /// running or offline mode skips it. True does not mean anything was sent, since the work
        /// runs on a background task that is not awaited.
        /// </summary>
        public bool Refresh()
        {
            try
            {
                if (!IsProcessRefreshRun)
                {
                    IsProcessRefreshRun = true;
                    // A null or false IsWorkInOffline means online. In offline mode (true) the
                    // pass is skipped and the guard is cleared at once, so the next tick checks
                    // the mode again.
                    if (IsWorkInOffline == null || IsWorkInOffline == false)
                    {
                        _ = Task.Run(async () =>
                        {
                            // Queued local changes go out before SyncWithApi because that sync
                            // replaces MobileStops entries with the server's copies by
                            // stop_event_id. Pulling first would overwrite stops whose changes are
                            // still queued with the server's older state. Each send's result is
                            // ignored here, so a failing queue does not block the later ones.
                            await SendStopsToSend();
                            await SendImagesToSend();
                            await SendScansToSend();
                            await SendStopItemsToSend();
                            await SendDeleteStopItemsToSend();
                            await SendUnknownFreightIssueUpdateToSend();
                            await SendDeleteUnknownFreightBarcodeToSend();
                            await SendGPSDataToSend();
                            await SyncWithApi();
                            await StopService.GetExceptionCodes();
                            await GetConfigSettings();
                            // The guard is released only after the whole chain finishes, so every
                            // tick during a slow pass returns early.
                            IsProcessRefreshRun = false;
                        });
                    }
                    else
                    {
                        IsProcessRefreshRun = false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null result keeps the previous list, and a thrown error is reported and also keeps it.
        /// Either way the current ConfigSettings is returned; it starts as an empty list.
        /// </summary>
        public async Task<List<ConfigSettings>> GetConfigSettings()
        {
            try
            {
                var result = await StopService.GetConfigSettings();
                if (result != null)
                {
                    ConfigSettings = result;
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }

            return ConfigSettings;
        }

        /// <summary>
        /// Fetches the signed-in driver's messages, stores them in DriverMessageDetail and checks
        /// them in order for the first one that needs the driver's attention. Unless isFromPage is
        /// set, the result is published on DriverMessagesEvent. It then sets IsNewMessageAvailable
        /// and raises a local notification when a message qualifies. A null result leaves the
        /// stored list and flag untouched, and errors, including a null SignedInDriverDetail, go to
        /// Crashes.TrackError. The stored list is returned either way.
        /// </summary>
        public async Task<List<DriverMessageDetail>> GetDriverMessages(bool isFromPage = false)
        {
            try
            {
                var result = await DriverMessagesService.GetDriverMessageList(SignedInDriverDetail.Id);
                if (result != null)
                {
                    DriverMessageDetail = result;
                    bool isNewMessageArrived = false;
                    foreach (var driverMessage in result)
                    {
                        // Traced through both branches, a message counts when it has a reply with
                        // ReadByDriver null or false, or when DriverAcknowledgedDatetime is null
                        // while UserDetailId is set. RequiresResponse and the Closed status only
                        // decide which branch checks this. Example: a closed, acknowledged message
                        // with UserDetailId 5 and one reply whose ReadByDriver is null takes the
                        // first branch and is flagged by its unread reply.
                        isNewMessageArrived = driverMessage.RequiresResponse && driverMessage.StatusId != (int)DriverMessagesStatus.Closed &&
                                              driverMessage.UserDetailId.HasValue;
                        if (!isNewMessageArrived)
                        {
                            var hasUnreadReply =
                                driverMessage.DriverMessageReplies.Any(x =>
                                    !x.ReadByDriver.HasValue || x.ReadByDriver.Value == false);
                            if (!hasUnreadReply)
                            {
                                if (driverMessage.DriverAcknowledgedDatetime == null)
                                {
                                    if (driverMessage.UserDetailId.HasValue)
                                    {
                                        isNewMessageArrived = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                isNewMessageArrived = true;
                                break;
                            }
                        }
                        else if (driverMessage.StatusId != (int)DriverMessagesStatus.Closed)
                        {
                            isNewMessageArrived = driverMessage.DriverMessageReplies.Any(x =>
                                !x.ReadByDriver.HasValue || x.ReadByDriver.Value == false);
                            if (!isNewMessageArrived)
                            {
                                if (driverMessage.DriverAcknowledgedDatetime == null)
                                {
                                    if (driverMessage.UserDetailId.HasValue)
                                    {
                                        isNewMessageArrived = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // The first qualifying message ends the loop, so a single message is
                        // enough to set the flag for the whole list.
                        if (isNewMessageArrived)
                        {
                            break;
                        }
                    }

                    // Calls from a page skip the event but still update IsNewMessageAvailable and
                    // can still raise the notification.
                    if (!isFromPage)
                    {
                        try
                        {
                            // An exception thrown while publishing is dropped, so the flag update
                            // and notification below still run.
                            EventAggregator.GetEvent<DriverMessagesEvent>().Publish(isNewMessageArrived);
                        }
                        catch
                        {
                        }
                    }

                    if (isNewMessageArrived)
                    {
                        IsNewMessageAvailable = true;
                        // Because the timer polls every sixty seconds, this notification is raised
                        // again on each poll while any message still qualifies.
                        NotifyNewStopsAvailable(
                            "New message is received from the CS team. You should review and give a response or acknowledge it if required.",
                            "From DORVEFEN CS Team");
                    }
                    else
                    {
                        IsNewMessageAvailable = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            return DriverMessageDetail;
        }

        /// <summary>
        /// Queues the same eight sends as Refresh, without SyncWithApi or the Refresh guard, and
        /// returns true before any of them finish. Only the stop, image and scan sends have their
        /// own guards against overlapping passes. Nothing is sent in offline mode.
        /// </summary>
        public bool ResetLocalData()
        {
            if (IsWorkInOffline == null || IsWorkInOffline == false)
            {
                _ = Task.Run(async () =>
                {
                    await SendStopsToSend();
                    await SendImagesToSend();
                    await SendScansToSend();
                    await SendStopItemsToSend();
                    await SendDeleteStopItemsToSend();
                    await SendUnknownFreightIssueUpdateToSend();
                    await SendDeleteUnknownFreightBarcodeToSend();
                    await SendGPSDataToSend();
                });
            }

            return true;
        }

        public void UpdateStop(MobileStop mobileStop)
        {
            // Runs on the thread pool, so the caller returns before the list changes;
            // SendStopsToSend calls this without waiting for it.
            _ = Task.Run(async () =>
            {
                // Stops are matched on stop_event_id; a stop not already in MobileStops is not
                // added, only an existing entry is replaced. The lock keeps SyncWithApi from
                // changing the list in between.
                lock (MobileStops)
                {
                    int foundIndexOfStop = MobileStops.FindIndex(x => x.stop_event_id == mobileStop.stop_event_id);
                    if (foundIndexOfStop >= 0)
                    {
                        MobileStops[foundIndexOfStop] = mobileStop;

                        // Save once after replacing
                        CacheService.SaveToCache("MobileStops",
                            new List<MobileStop>(MobileStops));
                    }
                }
            });
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns True when all items is updated to server or Returns True when no internet connection
        /// </summary>
        /// <returns></returns>
        private async Task<bool> SendStopsToSend()
        {
            try
            {
                // Returns false only when another pass holds IsProcessStopsRun or an exception is
                // caught. A pass in which the server refuses some stops still returns true, and
                // those stops stay queued.
                if (!IsProcessStopsRun)
                {
                    IsProcessStopsRun = true;
                    // Rebuilt on each pass; it ends up holding each attempted stop once per
                    // stop_event_id, whether the server accepted it or not.
                    SentStops = new List<MobileStop>();
                    if (CacheService.CacheAvailable("StopsToSend"))
                    {
                        // The cached queue replaces the in-memory one. If the entry reads back as
                        // null, the getter turns it into an empty list, so the check below passes,
                        // the loop does nothing and an empty list is saved under StopsToSend.
                        StopsToSend = CacheService.GetCacheByKey<List<MobileStop>>("StopsToSend");

                        if (StopsToSend != null)
                        {
                            // A copy is enumerated, so a stop that SaveStopToCache queues while
                            // this pass runs neither breaks the loop nor is lost by the filter
                            // below.
                            foreach (var stopToSend in StopsToSend.ToList())
                            {
                                // The stop is marked unsent and stamped before the call, so a
                                // refused stop keeps ServerUpdatedStatus false and stays queued.
                                // An accepted stop is marked true and stamped again.
                                stopToSend.ServerUpdatedStatus = false;
                                stopToSend.DeliverySyncDate = GetCurrentDateTime(true);
                                var result = await StopService.UpdateStop(stopToSend);
                                if (result == true)
                                {
                                    stopToSend.ServerUpdatedStatus = true;
                                    stopToSend.DeliverySyncDate = GetCurrentDateTime(true);
                                    // Both outcomes pass the stop to UpdateStop, so MobileStops
                                    // and the cached MobileStops list show its latest status and
                                    // sync date even when the server refused it.
                                    UpdateStop(stopToSend);
                                    if (!SentStops.Any(x => x.stop_event_id == stopToSend.stop_event_id))
                                    {
                                        SentStops.Add(stopToSend);
                                    }
                                }
                                else
                                {
                                    UpdateStop(stopToSend);
                                    if (!SentStops.Any(x => x.stop_event_id == stopToSend.stop_event_id))
                                    {
                                        SentStops.Add(stopToSend);
                                    }
                                }
                            }
                        }

                        // Keeps stops whose status is false or null. Example: with three stops
                        // queued and two accepted, one stop is saved back and retried on the next
                        // pass.
                        StopsToSend = StopsToSend.Where(x => x.ServerUpdatedStatus == false || x.ServerUpdatedStatus == null).ToList();
                        CacheService.SaveToCache("StopsToSend", new List<MobileStop>(StopsToSend));
                        IsProcessStopsRun = false;
                        return true;
                    }

                    // A missing StopsToSend cache entry counts as nothing to send, and the method
                    // returns true.
                    IsProcessStopsRun = false;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                IsProcessStopsRun = false;
                return false;
            }
        }

        /// <summary>
        /// Returns True when all items is updated to server or Returns True when no internet connection
        /// </summary>
        /// <returns></returns>
        private async Task<bool> SendImagesToSend()
        {
            try
            {
                // Follows the stop-send pattern without UpdateStop. Each image is posted with
                // StopService.UpdateImage, refused ones keep IsServerUpdated false and are saved
                // back, and the pass returns true even when some were refused.
                if (!IsProcessImagesRun)
                {
                    IsProcessImagesRun = true;
                    if (CacheService.CacheAvailable("ImagesToSend"))
                    {
                        // As with stops, the lazy getter turns a null cache entry into an empty
                        // list, which is then saved back.
                        ImagesToSend = CacheService.GetCacheByKey<List<MobileImages>>("ImagesToSend");
                        if (ImagesToSend != null)
                        {
                            foreach (var imageToSend in ImagesToSend)
                            {
                                imageToSend.IsServerUpdated = false;
                                var result = await StopService.UpdateImage(imageToSend);
                                if (result == true)
                                {
                                    imageToSend.IsServerUpdated = true;
                                }
                            }
                        }

                        ImagesToSend = ImagesToSend.Where(x => x.IsServerUpdated == false || x.IsServerUpdated == null)
                            .ToList();
                        CacheService.SaveToCache("ImagesToSend",
                            new List<MobileImages>(ImagesToSend));
                        IsProcessImagesRun = false;
                        return true;
                    }

                    IsProcessImagesRun = false;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                IsProcessImagesRun = false;
                return false;
            }
        }

        /// <summary>
        /// Returns True when all items is updated to server or Returns True when no internet connection
        /// </summary>
        /// <returns></returns>
        private async Task<bool> SendScansToSend()
        {
            try
            {
                // Unlike the stop and image sends, the first scan whose returned Id is zero or
                // less ends the pass with false. That false stops the chains in FullRefresh and
                // UpdateCacheDataToServer at this step.
                if (!IsProcessScansRun)
                {
                    IsProcessScansRun = true;
                    if (CacheService.CacheAvailable("ItemScanEventsToSend"))
                    {
                        ItemScanEventsToSend = CacheService.GetCacheByKey<List<ItemScanEvent>>("ItemScanEventsToSend");
                        if (ItemScanEventsToSend != null)
                        {
                            foreach (var itemScanEventToSend in ItemScanEventsToSend)
                            {
                                itemScanEventToSend.IsServerUpdated = false;
                                var result =
                                    await ItemScanEventService.AddItemScanEvent(itemScanEventToSend, updateCache: false);
                                if (result.Id > 0)
                                {
                                    itemScanEventToSend.IsServerUpdated = true;
                                    // Each accepted scan goes to RemoveScanItemFromCache straight
                                    // away, before the remaining scans are tried.
                                    ItemScanEventService.RemoveScanItemFromCache(itemScanEventToSend);
                                }
                                else
                                {
                                    // This early return skips the filter and save below, so the
                                    // ItemScanEventsToSend cache entry is left as it was read.
                                    IsProcessScansRun = false;
                                    return false;
                                }
                            }
                        }

                        ItemScanEventsToSend = ItemScanEventsToSend
                            .Where(x => x.IsServerUpdated == false || x.IsServerUpdated == null).ToList();
                        CacheService.SaveToCache("ItemScanEventsToSend",
                            new List<ItemScanEvent>(
                                ItemScanEventsToSend));
                        IsProcessScansRun = false;
                        return true;
                    }

                    IsProcessScansRun = false;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                IsProcessScansRun = false;
                return false;
            }
        }

        /// <summary>
        /// Pulls the driver's stops and merges them into MobileStops, ItemsList and ItemScanEvents,
        /// saves the stops to cache, publishes MobileStopsChangedEvent and may raise a
        /// notification. Returns true when the pass ran, even if the server sent no stops. Returns
        /// false when another sync holds IsSyncStopsRun or an exception is caught.
        /// </summary>
        public async Task<bool> SyncWithApi()
        {
            try
            {
                if (!IsSyncStopsRun)
                {
                    IsSyncStopsRun = true;
                    // Starts true and stays true when no MobileStops cache entry exists; only a
                    // null, empty or unreadable cache turns it false. Its value is passed to
                    // GetStopsFromApi as refresh.
                    bool isCachedItemUsed = true;
                    if (CacheService.CacheAvailable("MobileStops"))
                    {
                        try
                        {
                            var cachedStops = CacheService.GetCacheByKey<List<MobileStop>>("MobileStops");
                            if (cachedStops == null || cachedStops.Count == 0)
                            {
                                isCachedItemUsed = false;
                            }
                            else
                            {
                                // Keep only the signed-in driver's stops in the cache
                                cachedStops = cachedStops.Where(x => x.DriverNumber == SignedInDriverDetail.DriverNumber)
                                    .ToList();
                                if (cachedStops == null)
                                {
                                    cachedStops = new List<MobileStop>();
                                    isCachedItemUsed = false;
                                }

                                CacheService.SaveToCache("MobileStops", new List<MobileStop>(cachedStops));
                            }
                        }
                        catch
                        {
                            isCachedItemUsed = false;
                        }
                    }

                    var stops = await StopService.GetStopsFromApi(SignedInDriverDetail.DriverNumber,
                        manifest_number: SignedInDriverDetail.ManifestNumber,
                        refresh: isCachedItemUsed);
                    // A null or empty answer changes nothing, not even LastSyncDateTime, and the
                    // method still returns true below.
                    if (stops != null && stops.Count > 0)
                    {
                        LastSyncDateTime = GetCurrentDateTime(true);

                        // A server scan event replaces any local one with the same ItemDetailId
                        // and ScanTypeId; others are appended. Example: a local scan for item 7,
                        // type 2 is swapped for the server's copy, while a local scan for item 7,
                        // type 3 stays.
                        foreach (var scan in stops.Where(x => x.ItemDetail != null)
                                     .SelectMany(x => x.ItemDetail).Where(x => x.ItemScanEvent != null)
                                     .SelectMany(x => x.ItemScanEvent).ToList())
                        {
                            if (ItemScanEvents.Any(x => x.ItemDetailId == scan.ItemDetailId && x.ScanTypeId == scan.ScanTypeId))
                            {
                                ItemScanEvents.Remove(ItemScanEvents.Where(x =>
                                        x.ItemDetailId == scan.ItemDetailId && x.ScanTypeId == scan.ScanTypeId)
                                    .FirstOrDefault());
                            }

                            ItemScanEvents.Add(scan);
                        }

                        // A server stop replaces the local one with the same stop_event_id by
                        // removing the old entry and appending the new copy; stops the server did
                        // not return stay. Example: local A, B, C merged with server B gives A, C,
                        // B.
                        lock (MobileStops)
                        {
                            foreach (var stp in stops)
                            {
                                if (MobileStops.Any(x => x.stop_event_id == stp.stop_event_id))
                                {
                                    MobileStops.Remove(MobileStops
                                        .Where(x => x.stop_event_id == stp.stop_event_id)
                                        .FirstOrDefault());
                                }

                                MobileStops.Add(stp);
                            }
                        }

                        // Items are merged the same way, matched on Barcode and StopDetailId.
                        foreach (var itm in stops.Where(x => x.ItemDetail != null).SelectMany(x => x.ItemDetail).ToList())
                        {
                            if (ItemsList.Any(x => x.Barcode == itm.Barcode && x.StopDetailId == itm.StopDetailId))
                            {
                                ItemsList.Remove(ItemsList
                                    .Where(x => x.Barcode == itm.Barcode && x.StopDetailId == itm.StopDetailId)
                                    .FirstOrDefault());
                            }

                            ItemsList.Add(itm);
                        }

                        // A copy of the merged list is saved, but the live list is published, so
                        // subscribers see any later changes to it.
                        CacheService.SaveToCache("MobileStops",
                            new List<MobileStop>(MobileStops));

                        if (MobileStops == null)
                        {
                            MobileStops = new List<MobileStop>();
                        }

                        EventAggregator.GetEvent<MobileStopsChangedEvent>().Publish(MobileStops);
                        // Raises a notification when the merged list holds more entries than the
                        // server returned. Example: local A, B merged with server C, D gives A, B,
                        // C, D; 2 differs from 4, so a notification is raised. A server answer
                        // that covers every local stop gives equal counts and no notification.
                        if (stops.Count != MobileStops.Count)
                        {
                            NotifyNewStopsAvailable();
                        }
                    }

                    IsSyncStopsRun = false;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                IsSyncStopsRun = false;
                return false;
            }
        }

        /// <summary>
        /// Returns True when all items is updated to server or Returns True when no internet connection
        /// </summary>
        /// <param name="isFromReset"></param>
        /// <returns></returns>
        public async Task<bool> FullRefresh(bool isFromReset = false)
        {
            // isFromReset forces a run even in offline mode, and offline mode is reset to null so
            // later Refresh ticks send again.
            if (IsWorkInOffline == null || IsWorkInOffline == false || isFromReset)
            {
                IsWorkInOffline = null;
                // The && chain runs the sends in order and stops at the first false, so later
                // queues wait for the next call. The stop reload below runs only when every send
                // reports true, but the method returns true once it has run.
                if ((
                        (await SendStopsToSend() && await SendImagesToSend()) &&
                        (await SendScansToSend() && await SendStopItemsToSend())) &&
                    (await SendDeleteStopItemsToSend() && await SendUnknownFreightIssueUpdateToSend()) &&
                    (await SendDeleteUnknownFreightBarcodeToSend() && await SendGPSDataToSend()))
                {
                    // Only the cached stop list is cleared. The in-memory MobileStops stays, so
                    // SyncWithApi still merges into it and keeps local stops the server did not
                    // return.
                    CacheService.ClearCacheByKey("MobileStops");
                    await SyncWithApi();
                    await StopService.GetExceptionCodes();
                    await GetConfigSettings();
                }

                return true;
            }

            // In offline mode without isFromReset, nothing runs and the method returns false.
            return false;
        }

        /// <summary>
        /// Runs on the thread pool. The scan is appended to the first item in MobileStops whose Id
        /// equals its ItemDetailId, and nothing happens there when no item matches. It is added to
        /// ItemScanEvents only when no entry has the same ScanTypeId and ItemDetailId.
        /// MobileStopsChangedEvent is then published with the live list.
        /// </summary>
        public void UpdateItemScanEvent(ItemScanEvent itemScanEvent)
        {
            _ = Task.Run(() =>
            {
                MobileStops.SelectMany(x => x.ItemDetail).FirstOrDefault(x => x.Id == itemScanEvent.ItemDetailId)
                    ?.ItemScanEvent.Add(itemScanEvent);
                if (!ItemScanEvents.Any(x =>
                        x.ScanTypeId == itemScanEvent.ScanTypeId && x.ItemDetailId == itemScanEvent.ItemDetailId))
                {
                    ItemScanEvents.Add(itemScanEvent);
                }

                EventAggregator.GetEvent<MobileStopsChangedEvent>().Publish(MobileStops);
            });
        }

        public void UnsubscribeEvents()
        {
            // The tokens are only read here; this class never assigns them, and they are not
            // cleared after unsubscribing.
            if (BarCodeScanSubscriptionToken != null)
            {
                EventAggregator.GetEvent<BarCodeCaptureEvent>().Unsubscribe(BarCodeScanSubscriptionToken);
            }

            // Each token is removed from the event it was subscribed to.
            if (StopChangeSubscriptionToken != null)
            {
                EventAggregator.GetEvent<MobileStopsChangedEvent>().Unsubscribe(StopChangeSubscriptionToken);
            }

            if (ScannerConnectSubscriptionToken != null)
            {
                EventAggregator.GetEvent<ScannerConnectionStateEvent>().Unsubscribe(ScannerConnectSubscriptionToken);
            }

            if (NewMessageSubscriptionToken != null)
            {
                EventAggregator.GetEvent<DriverMessagesEvent>().Unsubscribe(NewMessageSubscriptionToken);
            }
        }

        /// <summary>
        /// Has no running guard. The StopItemsToSend cache entry is read only when the in-memory
        /// queue is empty, and a queue that is still empty returns true without a server call.
        /// </summary>
        private async Task<bool> SendStopItemsToSend()
        {
            try
            {
                if (ItemsToSend.Count <= 0)
                {
                    if (CacheService.CacheAvailable("StopItemsToSend"))
                    {
                        ItemsToSend = CacheService.GetCacheByKey<List<ItemDetail>>("StopItemsToSend");
                    }

                    if (ItemsToSend.Count <= 0)
                    {
                        return true;
                    }
                }

                // Only items with Id 0 and IsLoadScanned set go into the single batch. Example: of
                // three queued items where one has Id 12, two are posted.
                var itemsToSendToServer = ItemsToSend.Where(x => x.Id == 0 && x.IsLoadScanned).ToList();
                var isUpdatedToServer = await StopService.AddNewPieces(itemsToSendToServer);
                // On success the in-memory queue is replaced by an empty list, and the
                // StopItemsToSend cache entry is not rewritten here. On failure the queue stays
                // and false is returned.
                if (isUpdatedToServer)
                {
                    ItemsToSend = new List<ItemDetail>();
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the DeletedStopItemsToSend cache entry only when the in-memory list is empty; with
        /// nothing queued it returns true.
        /// </summary>
        private async Task<bool> SendDeleteStopItemsToSend()
        {
            try
            {
                if (DeleteItemsToSend.Count <= 0)
                {
                    if (CacheService.CacheAvailable("DeletedStopItemsToSend"))
                    {
                        DeleteItemsToSend = CacheService.GetCacheByKey<List<ItemDetail>>("DeletedStopItemsToSend");
                    }

                    if (DeleteItemsToSend.Count <= 0)
                    {
                        return true;
                    }
                }

                if (DeleteItemsToSend != null && DeleteItemsToSend.Count > 0)
                {
                    // Deletes go one at a time in list order. The first refusal returns false at
                    // once, before the filter and save below, so the list and cache still hold
                    // every item.
                    foreach (var item in DeleteItemsToSend)
                    {
                        bool isDeletedFromServer = await StopService.DeletePiece(item);
                        if (isDeletedFromServer)
                        {
                            item.IsUpdatedToServer = true;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // When every delete succeeds, the filtered list is empty; it is saved under
                    // DeletedStopItemsToSend and true is returned.
                    DeleteItemsToSend = DeleteItemsToSend.Where(x => !x.IsUpdatedToServer).ToList();
                    CacheService.SaveToCache("DeletedStopItemsToSend",
                        new List<ItemDetail>(DeleteItemsToSend));
                    if (DeleteItemsToSend.Count <= 0)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return false;
            }
        }

        private async Task<bool> SendUnknownFreightIssueUpdateToSend()
        {
            try
            {
                // Uses the same loading rule as the other queues, with the
                // UnknownFreightIssueUpdateToSend key.
                if (UnknownFreightIssueUpdateToSend.Count <= 0)
                {
                    if (CacheService.CacheAvailable("UnknownFreightIssueUpdateToSend"))
                    {
                        UnknownFreightIssueUpdateToSend =
                            CacheService.GetCacheByKey<List<UnknownFreightIssue>>("UnknownFreightIssueUpdateToSend");
                    }

                    if (UnknownFreightIssueUpdateToSend.Count <= 0)
                    {
                        return true;
                    }
                }

                if (UnknownFreightIssueUpdateToSend != null && UnknownFreightIssueUpdateToSend.Count > 0)
                {
                    // Unlike the delete queues, a failure does not end the loop. Every issue is
                    // tried, refused ones stay and are saved back, and false is returned while any
                    // remain. Example: three issues where one add returns Id 0 leave one saved
                    // issue and a false result.
                    foreach (var item in UnknownFreightIssueUpdateToSend)
                    {
                        item.IsUpdatedToServer = false;
                        if (item.Id <= 0)
                        {
                            //If iD<=0, Adding issue
                            var newIssue =
                                await DriverMessagesService.AddUnknownFreightIssue(item, updateCache: false);
                            if (newIssue.Id > 0)
                            {
                                item.IsUpdatedToServer = true;
                            }
                        }
                        else
                        {
                            //If iD>0, Updating the issue status
                            var updateIssue =
                                await DriverMessagesService.UpdateUnknownFreightIssueStatus(item, true);
                            if (updateIssue != null)
                            {
                                item.IsUpdatedToServer = true;
                            }
                        }
                    }

                    UnknownFreightIssueUpdateToSend =
                        UnknownFreightIssueUpdateToSend.Where(x => !x.IsUpdatedToServer).ToList();
                    CacheService.SaveToCache("UnknownFreightIssueUpdateToSend",
                        new List<UnknownFreightIssue>(UnknownFreightIssueUpdateToSend));
                    if (UnknownFreightIssueUpdateToSend.Count <= 0)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return false;
            }
        }

        private async Task<bool> SendDeleteUnknownFreightBarcodeToSend()
        {
            try
            {
                if (DeleteUnknownFreightBarcodeToSend.Count <= 0)
                {
                    if (CacheService.CacheAvailable("DeleteUnknownFreightBarcodeToSend"))
                    {
                        DeleteUnknownFreightBarcodeToSend =
                            CacheService.GetCacheByKey<List<UnknownFreightBarcode>>(
                                "DeleteUnknownFreightBarcodeToSend");
                    }

                    if (DeleteUnknownFreightBarcodeToSend.Count <= 0)
                    {
                        return true;
                    }
                }

                // Mirrors SendDeleteStopItemsToSend for unknown freight barcodes: deletes go
                // through DriverMessagesService and the pass stops at the first refusal without
                // saving.
                if (DeleteUnknownFreightBarcodeToSend != null && DeleteUnknownFreightBarcodeToSend.Count > 0)
                {
                    foreach (var item in DeleteUnknownFreightBarcodeToSend)
                    {
                        bool isDeletedFromServer = await DriverMessagesService.DeletePiece(item);
                        if (isDeletedFromServer)
                        {
                            item.IsUpdatedToServer = true;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    DeleteUnknownFreightBarcodeToSend = DeleteUnknownFreightBarcodeToSend.Where(x => !x.IsUpdatedToServer)
                        .ToList();
                    CacheService.SaveToCache("DeleteUnknownFreightBarcodeToSend",
                        new List<UnknownFreightBarcode>(DeleteUnknownFreightBarcodeToSend));
                    if (DeleteUnknownFreightBarcodeToSend.Count <= 0)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return false;
            }
        }

        private async Task<bool> SendGPSDataToSend()
        {
            try
            {
                // Admins skip the send and get true, as do non-admins with nothing queued.
                if (!SignedInDriverDetail.IsAdmin.HasValue || !SignedInDriverDetail.IsAdmin.Value)
                {
                    if (GpsLoggingDataToSend.Count <= 0)
                    {
                        if (CacheService.CacheAvailable("GpsLoggingDataToSend"))
                        {
                            GpsLoggingDataToSend =
                                CacheService.GetCacheByKey<List<GpsLoggingData>>("GpsLoggingDataToSend");
                        }

                        if (GpsLoggingDataToSend.Count <= 0)
                        {
                            return true;
                        }
                    }

                    if (GpsLoggingDataToSend != null && GpsLoggingDataToSend.Count > 0)
                    {
                        // The whole queue goes in one call, and success empties it both in memory
                        // and in cache. A refusal keeps both and still falls through to return
                        // true, and the catch also returns true, so GPS data never stops the
                        // chains in FullRefresh or UpdateCacheDataToServer.
                        var result = await StopService.PostDriverGPSData(GpsLoggingDataToSend);
                        if (result)
                        {
                            GpsLoggingDataToSend = new List<GpsLoggingData>();
                            CacheService.SaveToCache("GpsLoggingDataToSend",
                                new List<GpsLoggingData>(GpsLoggingDataToSend));
                        }

                        if (GpsLoggingDataToSend.Count() <= 0)
                        {
                            return true;
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                return true;
            }
        }

        /// <summary>
        /// Takes the local time from DateTimeOffset.Now and rebuilds it without milliseconds. The
        /// constructor without a kind argument already yields DateTimeKind.Unspecified, so both
        /// branches return the same value. Example: 14:05:09.873 local becomes 14:05:09 with kind
        /// Unspecified.
        /// </summary>
        public DateTime GetCurrentDateTime(bool isConvertUnspecified)
        {
            var dateTimeOffSet = DateTimeOffset.Now;
            if (isConvertUnspecified)
            {
                return DateTime.SpecifyKind(new DateTime(dateTimeOffSet.Year, dateTimeOffSet.Month, dateTimeOffSet.Day,
                    dateTimeOffSet.Hour, dateTimeOffSet.Minute, dateTimeOffSet.Second), DateTimeKind.Unspecified);
            }

            return new DateTime(dateTimeOffSet.Year, dateTimeOffSet.Month, dateTimeOffSet.Day, dateTimeOffSet.Hour,
                dateTimeOffSet.Minute, dateTimeOffSet.Second);
        }

        /// <summary>
        /// Maps an abbreviation or standard-time name to a fixed UTC offset in hours, with no
        /// daylight-saving adjustment. Any other text, including null, keeps the starting value of
        /// -6, the same as Central. Example: PST gives -8, and Pacific Daylight Time gives -6.
        /// </summary>
        public int getTimeZoneHours(string timeZone)
        {
            int offsetHours = -6;
            switch (timeZone)
            {
                case "HST":
                case "Hawaii Standard Time":
                    offsetHours = -10;
                    break;
                case "Alaska Standard Time":
                case "AKST":
                    offsetHours = -9;
                    break;
                case "PST":
                case "Pacific Standard Time":
                    offsetHours = -8;
                    break;
                case "MST":
                case "Mountain Standard Time":
                    offsetHours = -7;
                    break;
                case "CST":
                case "Central Standard Time":
                    offsetHours = -6;
                    break;
                case "EST":
                case "Eastern Standard Time":
                    offsetHours = -5;
                    break;
            }

            return offsetHours;
        }


        /// <summary>
        /// DeliverySyncDate is cleared so that it is set only when SendStopsToSend posts the stop.
        /// The stop is appended without checking for an existing entry, so saving the same stop
        /// twice queues it twice, and a copy of the whole queue is written under StopsToSend.
        /// </summary>
        public void SaveStopToCache(MobileStop stop)
        {
            try
            {
                stop.DeliverySyncDate = null;
                StopsToSend.Add(stop);
                CacheService.SaveToCache("StopsToSend", new List<MobileStop>(StopsToSend));
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Appends to the image queue and writes a copy of it under ImagesToSend for
        /// SendImagesToSend to read.
        /// </summary>
        public void SaveImageToCache(MobileImages image)
        {
            try
            {
                ImagesToSend.Add(image);
                CacheService.SaveToCache("ImagesToSend", new List<MobileImages>(ImagesToSend));
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Runs the same eight sends as FullRefresh in a different order (stop items before scans,
        /// GPS before the unknown freight queues) and stops at the first false. Both branches
        /// return true, so the caller cannot tell whether everything was sent; it only waits for
        /// the attempt.
        /// </summary>
        public async Task<bool> UpdateCacheDataToServer()
        {
            if ((
                    (
                        (await SendStopsToSend() && await SendImagesToSend()) &&
                        (await SendStopItemsToSend() && await SendScansToSend()) &&
                        (await SendDeleteStopItemsToSend() && await SendGPSDataToSend()))
                    && (await SendUnknownFreightIssueUpdateToSend() && await SendDeleteUnknownFreightBarcodeToSend())))
            {
                return true;
            }

            return true;
        }

        public double GetPictureQualityValue()
        {
            var qualityValue = 1d;
            try
            {
                var quality = Task.Run<string?>(async () =>
                    await SecureStorage.GetAsync($"QualityValueFor{SignedInDriverDetail?.DriverNumber}")).Result;
                if (quality != null)
                {
                    qualityValue = Convert.ToDouble(quality);
                }

                if (qualityValue <= 0)
                {
                    qualityValue = 1;
                }
            }
            catch (Exception ex)
            {
                qualityValue = 1;
            }

            return qualityValue;
        }

        #endregion

        /// <summary>
        /// Declared async void, so GetDriverMessages and SyncWithApi continue without waiting for
        /// it. Missing texts fall back to the default stops wording. When notifications are
        /// enabled, all shown notifications are cleared first. Show is called either way, scheduled
        /// for now, with AutoCancel off and maximum Android priority. Exceptions are dropped
        /// without reporting.
        /// </summary>
        public async void NotifyNewStopsAvailable(string? message = null, string? subtitle = null)
        {
            try
            {
                if (string.IsNullOrEmpty(message))
                {
                    message = "You have received new stops";
                }

                if (string.IsNullOrEmpty(subtitle))
                {
                    subtitle = "Stops Notification";
                }

                var request = new NotificationRequest
                {
                    NotificationId = 1337,
                    Title = "DORVEFEN",
                    Subtitle = subtitle,
                    Description = message,
                    BadgeNumber = 42,
                    CategoryType = NotificationCategoryType.Alarm,
                    Schedule = new NotificationRequestSchedule()
                    {
                        NotifyTime = DateTime.Now,
                    },
                    Android = new AndroidOptions()
                    {
                        AutoCancel = false,
                        Priority = AndroidPriority.Max
                    }
                };
                if (await LocalNotificationCenter.Current.AreNotificationsEnabled())
                {
                    LocalNotificationCenter.Current.ClearAll();
                }

                LocalNotificationCenter.Current.Show(request);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// This and the two message wrappers below report a failure to Crashes.TrackError and
        /// rethrow it, so unlike the background sends, the caller still receives the exception.
        /// </summary>
        public async Task UpdateDriverMessageStatus(DriverMessageDetail driverMessageDetail, bool updateCache = true)
        {
            try
            {
                await DriverMessagesService.UpdateDriverMessageStatus(driverMessageDetail, updateCache);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                throw;
            }
        }

        /// <summary>
        /// Passes updateCache through unchanged to DriverMessagesService.AddDriverMessage.
        /// </summary>
        public async Task AddDriverMessage(DriverMessageDetail driverMessageDetail, bool updateCache = true)
        {
            try
            {
                await DriverMessagesService.AddDriverMessage(driverMessageDetail, updateCache);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                throw;
            }
        }

        /// <summary>
        /// Passes updateCache through unchanged to DriverMessagesService.AddDriverMessageImage.
        /// </summary>
        public async Task AddDriverMessageImage(DriverMessageImages driverMessageImages,
            bool updateCache = true)
        {
            try
            {
                await DriverMessagesService.AddDriverMessageImage(driverMessageImages, updateCache);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                throw;
            }
        }
    }
}
