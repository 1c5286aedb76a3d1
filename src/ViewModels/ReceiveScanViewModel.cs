/*
 * Drives a receive-scan screen where a driver checks off listed items, either by barcodes that
 * arrive through scanner events or navigation parameters, or by ticking rows and confirming them
 * as manual receipts. The constructor merges cached and server items into the shared
 * ItemsListToScan. OnNavigatedTo subscribes to scanner, barcode and message events, then rebuilds
 * BarCodeData and RemainBarCodeScanList from the items that have no receive event yet. Each
 * matched scan or manual receipt becomes an ItemScanEvent. That event is added to the session
 * list, attached to its item in ItemsListToScan, cached, and either sent to the server or queued
 * in ItemScanEventsToSend, depending on the three-state IsWorkInOffline flag. Several actions are
 * refused for non-admin drivers while an unread message is pending.
 */
using TaldeNo.Models;
using TaldeNo.PubSubEvents;
using TaldeNo.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using AutoMapper;

using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Plugin.Maui.Audio;
using TaldeNo.Services.APIService;
using CommunityToolkit.Maui.Core;
using TaldeNo.Converters;
using ZXing.Net.Maui;

namespace TaldeNo.ViewModels
{
    public class ReceiveScanViewModel : BaseViewModel
    {

        /// <summary>
        /// Construction blocks twice: it reads the scanner name from SecureStorage synchronously
        /// and waits on RetrieveItems through Task.Run, so it does not return until the item fetch
        /// finishes. Fetched items are appended to ItemsListToScan only when no existing entry has
        /// the same barcode ignoring case. For example, existing A1 plus fetched a1 and B2 gives
        /// A1, B2.
        /// </summary>
        public ReceiveScanViewModel(INavigationService navigationService,
            IApplicationStateService applicationStateService, ICacheService cacheService,
            IItemScanEventService itemScanEventService, IEventAggregator eventAggregator,
            IBluetoothSerialService bluetoothSerialService,
            IConnectivityService connectivityService, IItemService itemService,
            IMapper mapper, IPageDialogService pageDialogService, IGeoLocationService geoLocationService,
            IDriverService driverService, IDeviceInfoService deviceInfoService) : base(navigationService)
        {
            ApplicationStateService = applicationStateService;
            CacheService = cacheService;
            ItemScanEventService = itemScanEventService;
            EventAggregator = eventAggregator;
            BluetoothSerialService = bluetoothSerialService;
            ConnectivityService = connectivityService;
            ItemService = itemService;
            Mapper = mapper;
            PageDialogService = pageDialogService;
            GeoLocationService = geoLocationService;
            DriverService = driverService;
            DeviceInfoService = deviceInfoService;

            // These header values are read only once, here. With no signed-in driver, the name is
            // a single space, the number is empty and the manifest shows Pending.
            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
            DriverInfo = ApplicationStateService.SignedInDriverDetail?.FirstName + " " + ApplicationStateService.SignedInDriverDetail?.LastName;
            DriverNumber = ApplicationStateService.SignedInDriverDetail?.DriverNumber ?? "";
            DriverManifestInfo = "Man : " + (ApplicationStateService.SignedInDriverDetail?.ManifestNumber ?? "Pending");
            IsScannerConnected = false;

            // The stored scanner name is copied into shared state so that OnNavigatedTo can
            // reconnect to the scanner automatically.
            if (string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
            {
                var scannerName = SecureStorage.GetAsync("ScannerName").Result;
                if (!string.IsNullOrEmpty(scannerName))
                {
                    ApplicationStateService.ScannerName = scannerName;

                }
            }
            // RetrieveItems turns any exception into an empty list, so items is null only when the
            // item service itself returns null.
            List<ItemDetail> items = Task.Run(async () => await RetrieveItems()).Result;

            if (items != null)
            {
                // The sync time is set only while it still holds DateTime's default value, so an
                // earlier sync time is kept.
                if (ApplicationStateService.LastSyncDateTime == default(DateTime))
                {
                    ApplicationStateService.LastSyncDateTime =ApplicationStateService.GetCurrentDateTime(true);
                }
                List<ItemDetail> itemDetailList = new List<ItemDetail>(ApplicationStateService.ItemsListToScan);
                foreach (var itm in items)
                {
                    if (!itemDetailList.Any(x => x.Barcode.ToLower() == itm.Barcode.ToLower()))
                    {
                        itemDetailList.Add(itm);
                    }
                }
                ApplicationStateService.ItemsListToScan = itemDetailList;

            }
            // LoadPageData contains no await of its own, so it completes before the constructor
            // returns; only the location lookup it starts keeps running.
            LoadPageData();
        }
        #region PROPERTIES

        bool _drawerStatus;
        public bool DrawerStatus
        {
            get => _drawerStatus;
            set => SetProperty(ref _drawerStatus, value);
        }

        /// <summary>
        /// Holds the last location obtained. Scan events built before any location arrives store 0
        /// for latitude and longitude.
        /// </summary>
        Location _itemDeliveryGeoLocation;
        public Location ItemDeliveryGeoLocation
        {
            get => _itemDeliveryGeoLocation;
            set => SetProperty(ref _itemDeliveryGeoLocation, value);
        }

        /// <summary>
        /// Set to TotalScanPiecesCount minus the rows still in BarCodeData, and raised by one for
        /// each manual receipt. For example, 10 items with 7 rows left gives 3.
        /// </summary>
        int _remainScanPiecesCount;
        public int RemainScanPiecesCount
        {
            get => _remainScanPiecesCount;
            set => SetProperty(ref _remainScanPiecesCount, value);
        }



        int _totalScanPiecesCount;
        public int TotalScanPiecesCount
        {
            get => _totalScanPiecesCount;
            set => SetProperty(ref _totalScanPiecesCount, value);
        }



        /// <summary>
        /// Rows for items not yet received. A row is removed when its barcode is scanned or when it
        /// is ticked and confirmed manually.
        /// </summary>
        ObservableCollection<BarCodeResult> _barCodeData = new ObservableCollection<BarCodeResult>();
        bool _isScannerConnected;

        public ObservableCollection<BarCodeResult> BarCodeData
        {
            get => _barCodeData;
            set => SetProperty(ref _barCodeData, value);
        }


        public bool IsScannerConnected
        {
            get => _isScannerConnected;
            set => SetProperty(ref _isScannerConnected, value);
        }




        bool _isManualDelivery;
        public bool IsManualDelivery
        {
            get => _isManualDelivery;
            set => SetProperty(ref _isManualDelivery, value);
        }

        string _selectedBthDevice;
        public string SelectedBthDevice
        {
            get => _selectedBthDevice;
            set => SetProperty(ref _selectedBthDevice, value);
        }

        bool _isSelectAll;

        /// <summary>
        /// Setting this copies the value to every row's IsManualChecked. A change to the collection
        /// during the loop is caught and reported, not thrown.
        /// </summary>
        public bool IsSelectAll
        {
            get => _isSelectAll;
            set
            {
                SetProperty(ref _isSelectAll, value);
                if (BarCodeData.Count > 0)
                {
                    try
                    {
                        foreach (var itm in BarCodeData)
                        {
                            itm.IsManualChecked = _isSelectAll;
                        }
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Receive events of the session. LoadPageData and OnNavigatedTo point this at
        /// ApplicationStateService.ItemScanEvents, and new events are added to it.
        /// </summary>
        List<ItemScanEvent> _itemScanEventList;

        public List<ItemScanEvent> ItemScanEventList
        {
            get => _itemScanEventList;
            set => SetProperty(ref _itemScanEventList, value);
        }

        /// <summary>
        /// Items whose barcode can still be scanned. A successful scan replaces the collection with
        /// one that lacks that barcode, and the match ignores case.
        /// </summary>
        ObservableCollection<ItemDetail> _remainBarCodeScanList;
        public ObservableCollection<ItemDetail> RemainBarCodeScanList
        {
            get => _remainBarCodeScanList;
            set => SetProperty(ref _remainBarCodeScanList, value);
        }

        /// <summary>
        /// Every item loaded for scanning in OnNavigatedTo. It is used to look up the ItemDetail
        /// behind a scanned or ticked barcode.
        /// </summary>
        List<ItemDetail> _itemsList;

        public List<ItemDetail> ItemsList
        {
            get => _itemsList;
            set => SetProperty(ref _itemsList, value);
        }

        int? _scanType;

        public int? ScanType
        {
            get => _scanType;
            set => SetProperty(ref _scanType, value);
        }

        public IApplicationStateService ApplicationStateService { get; }
        public IItemScanEventService ItemScanEventService { get; }

        public IEventAggregator EventAggregator { get; }

        public IBluetoothSerialService BluetoothSerialService { get; }

        public IConnectivityService ConnectivityService { get; }

        public IItemService ItemService { get; }

        public ICacheService CacheService { get; }

        public IMapper Mapper { get; }

        public IPageDialogService PageDialogService { get; }
        public IGeoLocationService GeoLocationService { get; }

        public IDriverService DriverService { get; }
        public IDeviceInfoService DeviceInfoService { get; }

        /// <summary>
        /// The last scanned code, upper-cased and trimmed. InsertBadItemScans compares it against
        /// ItemsList to choose the sound.
        /// </summary>
        string _barcodeData;

        public string BarcodeData
        {
            get => _barcodeData;
            set => SetProperty(ref _barcodeData, value);
        }

        #endregion



        #region PAGE EVENTS
        /// <summary>
        /// Uses the item cache when one exists. A non-empty cache is extended with server items
        /// whose barcode, compared in upper case, is not already present. An empty cache is
        /// replaced by the server list. With no cache, the server list is returned directly.
        /// </summary>
        private async Task<List<ItemDetail>> RetrieveItems()
        {
            try
            {
                if (ItemService.IsItemsCacheAvailable())
                {
                    List<ItemDetail> items = ItemService.GetCachedItems();

                    if (items.Count <= 0)
                    {
                        items = await ItemService.GetItemList();
                    }
                    else
                    {
                        List<ItemDetail> fromServerList = await ItemService.GetItemList();
                        if (fromServerList != null)
                        {
                            foreach (var itm in fromServerList)
                            {
                                if (!items.Any(x => x.Barcode.ToUpper() == itm.Barcode.ToUpper()))
                                {
                                    items.Add(itm);
                                }
                            }
                        }
                    }

                    return items;
                }
                else
                {
                    return await ItemService.GetItemList();
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                // Any failure, in the cache or the server call, yields an empty list so the
                // constructor's merge adds nothing.
                return new List<ItemDetail>();
            }
        }
        private async Task<Location> GetGeoLocation()
        {
            var location = await GeoLocationService.GetLocationAsync();
            // A null result leaves the previous location in place rather than clearing it.
            if (location != null)
            {
                ItemDeliveryGeoLocation = location;
            }
            return location;
        }

        /// <summary>
        /// Resets the lists and sets ScanType to ReceiveScanned. The empty event list assigned
        /// first is immediately replaced by the shared ItemScanEvents.
        /// </summary>
        private async Task LoadPageData()
        {
            IsBusy = true;
            ItemsList = new List<ItemDetail>();
            RemainBarCodeScanList = new ObservableCollection<ItemDetail>();
            ItemScanEventList = new List<ItemScanEvent>();
            ItemScanEventList = ApplicationStateService.ItemScanEvents;
            ScanType = (int)Utils.ScanTypesFormat.ReceiveScanned;
            IsBusy = false;

            // Not awaited; ItemDeliveryGeoLocation is filled in whenever the location service
            // answers.
            GetGeoLocation();
        }
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            DrawerStatus = false;
            IsBusy = true;
            // Earlier subscriptions held in shared state are dropped before this page stores its
            // own tokens, so that scanner, barcode and message events reach the handlers
            // subscribed here.
            ApplicationStateService.UnsubscribeEvents();
            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
            ApplicationStateService.ScannerConnectSubscriptionToken = EventAggregator
                .GetEvent<ScannerConnectionStateEvent>()
                .Subscribe(HandledScannerConnectionState);
            ApplicationStateService.BarCodeScanSubscriptionToken = EventAggregator
               .GetEvent<BarCodeCaptureEvent>()
               .Subscribe(HandledBarCodeCapture);

            ApplicationStateService.NewMessageSubscriptionToken = EventAggregator
              .GetEvent<DriverMessagesEvent>()
              .Subscribe(UpdateNewMessageStatus);

            if (!string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
            {
                SelectedBthDevice = ApplicationStateService.ScannerName;
                ConnectBluetoothDevice();

            }
            // IsWorkInOffline is null when online, false when offline was set after connectivity
            // was lost during a scan, and true when the driver chose offline. Only the false state
            // is cleared here, once connectivity returns.
            if (ApplicationStateService.IsWorkInOffline != null)
            {
                if (ApplicationStateService.IsWorkInOffline == false && ConnectivityService.CheckConnectivity())
                {
                    ApplicationStateService.IsWorkInOffline = null;
                }
            }
            // IsConnectionAvailable is true whenever any offline state is set, and the status text
            // then reads Offline.
            IsConnectionAvailable = ApplicationStateService.IsWorkInOffline != null;
            ConnectivityStatusText = IsConnectionAvailable ? "Offline" : "ONLINE";

            LastSyncDatetime = ApplicationStateService.LastSyncDateTime.ToString("MM/dd hh:mm t");
            IsManualDelivery = false;
            // Runs before BarCodeData is replaced below, so it only unticks the previous page's
            // rows.
            IsSelectAll = false;
            LoadPageData();
            TotalScanPiecesCount = 0;
            RemainScanPiecesCount = 0;
            RemainBarCodeScanList = new ObservableCollection<ItemDetail>();
            ItemsList = new List<ItemDetail>();
            ItemScanEventList = ApplicationStateService.ItemScanEvents;
            BarCodeData = new ObservableCollection<BarCodeResult>();
            BarCodeData.Clear();
            try
            {
                // Distinct uses ItemDetail's default equality. TotalScanPiecesCount counts the
                // items that remain after Distinct.
                List<ItemDetail> itemsList = new List<ItemDetail>(ApplicationStateService.ItemsListToScan.ToList().Distinct());
                TotalScanPiecesCount = itemsList.Count();
                foreach (ItemDetail item in itemsList)
                {
                    ItemsList.Add(item);
                    // An item gets a row only if neither the session events nor the item's own
                    // ItemScanEvent list hold a ReceiveScanned or ReceiveScanManual event for it.
                    // The item's own list is where UpdateItemScans records scans, so received
                    // items stay hidden across visits.
                    if (!ItemScanEventList.Any(z => z.ItemDetailId == item.Id && (z.ScanTypeId == (int)Utils.ScanTypesFormat.ReceiveScanned || z.ScanTypeId == (int)Utils.ScanTypesFormat.ReceiveScanManual)) &&
                        !item.ItemScanEvent.Any(z => z.ItemDetailId == item.Id && (z.ScanTypeId == (int)Utils.ScanTypesFormat.ReceiveScanned || z.ScanTypeId == (int)Utils.ScanTypesFormat.ReceiveScanManual)))
                    {
                        // Each row starts unticked and takes the current manual-mode flag, which
                        // was reset to false above.
                        InsertOrUpdateToSource(BarCodeData, new BarCodeResult
                        {
                            ScanResult = item.Barcode,
                            ItemCode = "",
                            ItemDescription = item.ItemDescription,
                            ItemScansStatus = "",
                            IsStartManualProcess = IsManualDelivery,
                            IsManualChecked = false
                        });
                        // Guards against two items with the same Id both entering the remaining
                        // list.
                        if (!RemainBarCodeScanList.Any(x => x.Id == item.Id))
                        {
                            RemainBarCodeScanList.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            string barcode = parameters["Barcode"] as string;

            // When a list of scans is passed, it takes precedence over a single Barcode parameter.
            // Each entry goes through the same handler as a scanner event.
            if (parameters["UniqueScansList"] != null)
            {
                foreach (string bar in parameters["UniqueScansList"] as List<string>)
                {
                    HandledBarCodeCapture(bar);
                }
            }
            else if (!string.IsNullOrEmpty(barcode))
            {
                HandledBarCodeCapture(barcode);
            }
            IsBusy = false;
            // Counts the items without a row. This is the scanned total when the page opens, and
            // it is recomputed after any replayed scans.
            RemainScanPiecesCount = TotalScanPiecesCount - BarCodeData.Count;
        }

        /// <summary>
        /// Adds the row on the main thread unless a row with the same ScanResult, compared exactly,
        /// is already present. An existing row is left unchanged.
        /// </summary>
        async void InsertOrUpdateToSource(ObservableCollection<BarCodeResult> source, BarCodeResult itm)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (!source.Any(x => x.ScanResult == itm.ScanResult))
                    {
                        source.Add(itm);
                    }
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                }
            });
        }
        private void ConnectBluetoothDevice()
        {
            // Nothing is started when no device name is set.
            if (!string.IsNullOrWhiteSpace(SelectedBthDevice))
            {
                BluetoothSerialService.Start(SelectedBthDevice);
            }
        }
        /// <summary>
        /// Clears the busy flag set by HandleScannerConnectionClick. Only a status equal to
        /// CONNECTED, ignoring case, marks the scanner as connected. An empty status changes
        /// nothing.
        /// </summary>
        private void HandledScannerConnectionState(string connectionStatus)
        {
            IsBusy = false;
            if (!string.IsNullOrWhiteSpace(connectionStatus))
            {
                ApplicationStateService.IsScannerConnect = connectionStatus.ToUpper() == "CONNECTED";
                IsScannerConnected = ApplicationStateService.IsScannerConnect;
            }
        }
        #endregion


        #region LOG OUT

        public ICommand LogOutCommand => new DelegateCommand(HandleLogOutButtonClick);
        /// <summary>
        /// A driver counts as admin only when IsAdmin is true. Non-admins with an unread message
        /// get an alert and cannot log out.
        /// </summary>
        public async void HandleLogOutButtonClick()
        {
            DrawerStatus = false;
            if (!ApplicationStateService.SignedInDriverDetail.IsAdmin.HasValue || !ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
            {
                if (IsNewMessageAvailable || ApplicationStateService.IsNewMessageAvailable)
                {
                    ShowOpenMessagesAlert(PageDialogService);
                    return;
                }
            }
            IsBusy = true;
            bool result = await PageDialogService.DisplayAlertAsync("", "You are about to logout now. Are you sure?", "Yes", "No");
            if (result)
            {
                // InsertDriverActivityLog is async void and not awaited, so navigation to the
                // login page starts while the log is still waiting for a location.
                InsertDriverActivityLog();
                await NavigationService.NavigateAsync("/" + PageUris.LoginInPageUri);
            }
            IsBusy = false;
        }
        /// <summary>
        /// Builds a Logout activity record from the driver details, the location and device
        /// information, then sends it through the driver service. Any failure is reported and
        /// otherwise ignored.
        /// </summary>
        public async void InsertDriverActivityLog()
        {
            try
            {
                DriverActivityLog log = new DriverActivityLog();
                // The driver logging out, read before the wait, which a new sign-in may outlast.
                DriverDetail signedInDriver = ApplicationStateService.SignedInDriverDetail;
                // This waits, off the UI thread, until a location is returned. With no fix, GeoLat
                // and GeoLong keep their defaults.
                var locResult = await Task.Run(async () => await GeoLocationService.GetLocationAsync());
                if (locResult != null)
                {
                    log.GeoLat = (decimal)locResult.Latitude;
                    log.GeoLong = (decimal)locResult.Longitude;
                }

                log.IsActive = true;
                log.LoginDatetime = ApplicationStateService.GetCurrentDateTime(true);
                log.DriverNumber = signedInDriver.DriverNumber;
                log.DriverDetailId = signedInDriver.Id;
                log.DriverManifestId = signedInDriver.ManifestId;
                log.PhoneNumber = DeviceInfoService.GetUniqueNumber();
                log.ActivityType = (int)Utils.ActivityType.Logout;
                log.RecordNote = "";
                log.AppVersion = AppInfo.VersionString;
                log.OsVersion = DeviceInfo.VersionString;
                log.PhoneManf = DeviceInfo.Manufacturer;
                log.PhoneModel = DeviceInfo.Model;
                log.PhoneName = DeviceInfo.Name;
                await DriverService.InsertDriverActivityLog(log);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }
        #endregion


        #region TOGGLE DELIVERY PROCESS

        public ICommand ToggleDeliveryProcessCommand => new DelegateCommand(HandleToggleDeliveryProcessButtonClick);
        /// <summary>
        /// Flips manual mode and copies the flag to every row's IsStartManualProcess. The same
        /// unread-message guard as logout applies.
        /// </summary>
        public void HandleToggleDeliveryProcessButtonClick()
        {
            if (!ApplicationStateService.SignedInDriverDetail.IsAdmin.HasValue || !ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
            {
                if (IsNewMessageAvailable || ApplicationStateService.IsNewMessageAvailable)
                {
                    ShowOpenMessagesAlert(PageDialogService);
                    return;
                }
            }
            IsManualDelivery = !IsManualDelivery;
            IsBusy = true;
            try
            {
                if (BarCodeData.Count > 0)
                {
                    foreach (var itm in BarCodeData)
                    {
                        itm.IsStartManualProcess = IsManualDelivery;
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            IsBusy = false;
        }

        #endregion


        #region SCANNER CONNECTION

        public ICommand ScannerConnectionCommand => new DelegateCommand(HandleScannerConnectionClick);
        /// <summary>
        /// With no scanner name, this only alerts. Otherwise it sets the busy flag and starts the
        /// Bluetooth connection; the busy flag clears when a connection-state event arrives.
        /// </summary>
        public void HandleScannerConnectionClick()
        {
            if (string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
            {
                PageDialogService.DisplayAlertAsync("Alert", "Please Connect the Scanner", "Okay");
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
                {
                    SelectedBthDevice = ApplicationStateService.ScannerName;
                    IsBusy = true;
                    ConnectBluetoothDevice();
                }
            }
        }

        #endregion

        #region BARCODE
        /// <summary>
        /// Handles both scanner events and replayed navigation scans. For a non-admin with an
        /// unread message, scans are dropped silently and no alert is shown.
        /// </summary>
        private async void HandledBarCodeCapture(string barcode)
        {
            try
            {
                if (!ApplicationStateService.SignedInDriverDetail.IsAdmin.HasValue || !ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
                {
                    if (IsNewMessageAvailable || ApplicationStateService.IsNewMessageAvailable)
                    {
                        return;
                    }
                }

                int scanTypeId = (int)Utils.ScanTypesFormat.ReceiveScanned;
                // Codes are matched in upper case, as the stored barcodes are below.
                barcode = barcode.ToUpper();
                BarcodeData = barcode.Trim().TrimEnd().TrimStart();

                // Both the stored barcode and the trimmed input are in upper case, so a match
                // ignores the case of either.
                if (RemainBarCodeScanList.Any(x => x.Barcode.ToUpper() == barcode.Trim().TrimEnd().TrimStart()))
                {
                    // The barcode leaves the remaining list before the event is recorded, so a
                    // second scan of the same code falls through to InsertBadItemScans.
                    RemainBarCodeScanList = new ObservableCollection<ItemDetail>(RemainBarCodeScanList.Where(x => x.Barcode.ToUpper() != barcode.Trim().TrimEnd().TrimStart()).ToList());
                    await InsertItemScans(barcode.Trim().TrimEnd().TrimStart(), scanTypeId);
                }
                else
                {
                    await InsertBadItemScans();
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Records a scan only when the code still has a row in BarCodeData and an item in
        /// ItemsList, both compared in upper case. A code whose row was already removed, for
        /// example by a manual receipt, is ignored.
        /// </summary>
        async Task InsertItemScans(string barCode, int scanTypeId)
        {

            try
            {
                if (barCode != "")
                {
                    if (BarCodeData.Any(x => x.ScanResult.ToUpper() == barCode) && ItemsList.Any(x => x.Barcode.ToUpper() == barCode))
                    {
                        // The collection is replaced, not edited, so bindings to BarCodeData
                        // receive the new instance.
                        BarCodeData = new ObservableCollection<BarCodeResult>(BarCodeData.Where(x => x.ScanResult.ToUpper() != barCode).ToList());
                        RemainScanPiecesCount = TotalScanPiecesCount - BarCodeData.Count();

                        // The check above ensures a matching item exists, so itemDetail is not
                        // null here.
                        ItemDetail itemDetail = ItemsList.Where(x => x.Barcode.ToUpper() == barCode).FirstOrDefault();

                        ItemScanEvent updatedItemScanEvent = new ItemScanEvent
                        {
                            Id = 0,
                            ItemDetailId = itemDetail.Id,
                            StopDetailId = itemDetail.StopDetailId,
                            ItemDetail = itemDetail,
                            ScanDatetime = ApplicationStateService.GetCurrentDateTime(false),
                            ScanNote = "Mobile API",
                            DriverId = ApplicationStateService.SignedInDriverDetail.Id,
                            RecordCreated = ApplicationStateService.GetCurrentDateTime(true),
                            GeoLAt = ItemDeliveryGeoLocation != null ? (decimal)ItemDeliveryGeoLocation.Latitude : 0,
                            GeoLong = ItemDeliveryGeoLocation != null ? (decimal)ItemDeliveryGeoLocation.Longitude : 0,
                            ScanTypeId = scanTypeId,
                            IsServerUpdated = false,
                            Barcode = itemDetail.Barcode
                        };
                        ItemScanEventList.Add(updatedItemScanEvent);
                        UpdateItemScans(itemDetail, updatedItemScanEvent);
                        var audioManager = AudioManager.Current;
                        // The success sound is loaded from the app package for each scan, and each
                        // player disposes itself when playback ends.
                        var audioPlayer = audioManager.CreatePlayer(await FileSystem.OpenAppPackageFileAsync("shortdign.wav"));
                        audioPlayer.PlaybackEnded += (sender, e) => audioPlayer.Dispose();
                        audioPlayer.Play();
                        // If connectivity is missing while the app thinks it is online,
                        // IsWorkInOffline becomes false. This same scan then takes the offline
                        // path below.
                        if (ConnectivityService.CheckConnectivity() == false)
                        {
                            if (ApplicationStateService.IsWorkInOffline == null)
                            {
                                IsConnectionAvailable = true;
                                ConnectivityStatusText = IsConnectionAvailable ? "Offline" : "ONLINE";
                                ApplicationStateService.IsWorkInOffline = false;
                            }
                        }
                        if (ApplicationStateService.IsWorkInOffline == null)
                        {
                            // When the returned event still has Id 0, the server did not assign
                            // one, so the event is queued to be sent later.
                            updatedItemScanEvent = await ItemScanEventService.AddItemScanEvent(updatedItemScanEvent, true);
                            if (updatedItemScanEvent.Id == 0)
                            {
                                ApplicationStateService.ItemScanEventsToSend.Add(updatedItemScanEvent);
                            }

                        }
                        else
                        {
                            // In offline mode the event is cached and queued without any server
                            // call.
                            ItemScanEventService.AddToItemScansCache(updatedItemScanEvent);
                            ApplicationStateService.ItemScanEventsToSend.Add(updatedItemScanEvent);

                        }
                        // Runs on both the online and offline paths, after the event has been sent
                        // or queued.
                        ApplicationStateService.UpdateItemScanEvent(updatedItemScanEvent);
                    }

                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Plays the success sound when the code belongs to a loaded item that is no longer
        /// remaining, and the error sound for an unknown code. The comparison with BarcodeData is
        /// exact, so a stored lower-case barcode never matches the upper-cased scan.
        /// </summary>
        async Task InsertBadItemScans()
        {
            try
            {
                if (ItemsList.Any(x => x.Barcode == BarcodeData))
                {
                    var audioManager = AudioManager.Current;
                    var audioPlayer = audioManager.CreatePlayer(await FileSystem.OpenAppPackageFileAsync("shortdign.wav"));
                    audioPlayer.PlaybackEnded += (sender, e) => audioPlayer.Dispose();
                    audioPlayer.Play();
                }
                else
                {
                    // An empty scan plays no sound.
                    if (BarcodeData != "" && !ItemsList.Any(x => x.Barcode == BarcodeData))
                    {
                        var audioManager = AudioManager.Current;
                        var audioPlayer = audioManager.CreatePlayer(await FileSystem.OpenAppPackageFileAsync("shorterror.mp3"));
                        audioPlayer.PlaybackEnded += (sender, e) => audioPlayer.Dispose();
                        audioPlayer.Play();
                    }

                }

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

        }
        /// <summary>
        /// Appends the event to every ItemsListToScan entry with the same barcode ignoring case.
        /// The whole list is then saved to the cache under MobileItemList, so the receipt survives
        /// a reload and OnNavigatedTo can exclude the item.
        /// </summary>
        private void UpdateItemScans(ItemDetail item, ItemScanEvent updatedItemScanEvent)
        {
            try
            {
                foreach (var x in ApplicationStateService.ItemsListToScan.Where(x => x.Barcode.ToLower() == item.Barcode.ToLower()))
                {
                    x.ItemScanEvent.Add(updatedItemScanEvent);
                }
                CacheService.SaveToCache<List<ItemDetail>>("MobileItemList", new List<ItemDetail>(ApplicationStateService.ItemsListToScan));
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }


        }
        #endregion

        #region TOGGLE DRAWER

        public ICommand ToggleSideDrawerCommand => new DelegateCommand(HandleToggleSideDrawerClick);
        public void HandleToggleSideDrawerClick()
        {
            DrawerStatus = !DrawerStatus;
        }

        #endregion


        #region ONLINE STATUS

        public ICommand ClickOnlineStatusCommand => new DelegateCommand(HandleClickOnlineStatusClick);
        /// <summary>
        /// From ONLINE, the driver switches to offline by choice (IsWorkInOffline true). From
        /// Offline, it opens the cache update page instead of going back online directly.
        /// </summary>
        public async void HandleClickOnlineStatusClick()
        {
            if (ConnectivityStatusText == "ONLINE")
            {
                ApplicationStateService.IsWorkInOffline = true;
                IsConnectionAvailable = true;
                ConnectivityStatusText = IsConnectionAvailable ? "Offline" : "ONLINE";
            }
            else
            {
                IsBusy = true;
                await Task.Delay(100);
                await NavigationService.NavigateAsync(PageUris.UpdateCachePageUri);
            }
        }

        #endregion

        #region COMPLETE LOAD SCAN
        public ICommand CompleteLoadScanCommand => new DelegateCommand(HandleCompleteLoadScanButtonClick);
        /// <summary>
        /// After the unread-message guard, shared state is refreshed with FullRefresh(false) and
        /// navigation goes to the login page by an absolute route that replaces the navigation
        /// stack.
        /// </summary>
        public async void HandleCompleteLoadScanButtonClick()
        {
            if (!ApplicationStateService.SignedInDriverDetail.IsAdmin.HasValue || !ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
            {
                if (IsNewMessageAvailable || ApplicationStateService.IsNewMessageAvailable)
                {
                    ShowOpenMessagesAlert(PageDialogService);
                    return;
                }
            }

            IsBusy = true;
            await Task.Delay(500);
            ApplicationStateService.FullRefresh(false);
            await NavigationService.NavigateAsync("//" + PageUris.LoginInPageUri);
            IsBusy = true;
        }
        #endregion


        #region SETTINGS

        public ICommand SettingsCommand => new DelegateCommand(HandleSettingsClick);
        /// <summary>
        /// The navigation call is not awaited, so the busy flag clears as soon as the navigation
        /// starts after the one-second delay.
        /// </summary>
        public async void HandleSettingsClick()
        {
            try
            {
                DrawerStatus = false;
                IsBusy = true;
                await Task.Delay(1000);
                NavigationService.NavigateAsync(PageUris.DiagnosticsPagePageUri);

                IsBusy = false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }
        #endregion

        #region CAMERA SCANNER

        public ICommand ScanningWithCameraCommand => new DelegateCommand(HandleScanningWithCameraClick);
        /// <summary>
        /// Same unread-message guard as the other actions. The navigation is not awaited, so busy
        /// is cleared right after it starts.
        /// </summary>
        private void HandleScanningWithCameraClick()
        {
            if (!ApplicationStateService.SignedInDriverDetail.IsAdmin.HasValue || !ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
            {
                if (IsNewMessageAvailable || ApplicationStateService.IsNewMessageAvailable)
                {
                    ShowOpenMessagesAlert(PageDialogService);
                    return;
                }
            }
            IsBusy = true;
            NavigationService.NavigateAsync(PageUris.CameraScannerPageUri);
            IsBusy = false;
        }
        #endregion

        #region SELECT DELIERY TYPE 
        public ICommand UpdateItemDeliveryTypeCommandGo => new DelegateCommand(HandleItemLoadTypeClickGo);
        private void HandleItemLoadTypeClickGo()
        {
            if (!ApplicationStateService.SignedInDriverDetail.IsAdmin.HasValue || !ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
            {
                if (IsNewMessageAvailable || ApplicationStateService.IsNewMessageAvailable)
                {
                    ShowOpenMessagesAlert(PageDialogService);
                    return;
                }
            }
            // HandleItemLoadTypeClick is async void. This line runs once its first delay yields,
            // and the method sets busy again when it finishes.
            HandleItemLoadTypeClick("manual");
            IsBusy = false;
        }
        /// <summary>
        /// Records a ReceiveScanManual event for each ticked row, skipping items that already have
        /// one, then drops all ticked rows from BarCodeData. RemainBarCodeScanList keeps these
        /// items.
        /// </summary>
        private async void HandleItemLoadTypeClick(string deliveryType)
        {
            IsBusy = true;
            await Task.Delay(500);
            try
            {
                int scanTypeId = (int)Utils.ScanTypesFormat.ReceiveScanManual;
                foreach (var result in BarCodeData)
                {
                    if (result.IsManualChecked)
                    {
                        // The barcode match here is exact. If no item matches, item is null, the
                        // next line throws, and the catch ends the whole loop.
                        ItemDetail item = ItemsList.Where(x => x.Barcode == result.ScanResult).FirstOrDefault();

                        if (!ItemScanEventList.Any(x => x.ItemDetailId == item.Id && x.ScanTypeId == scanTypeId))
                        {
                            ItemScanEvent updatedItemScanEvent = new ItemScanEvent
                            {
                                Id = 0,
                                ItemDetailId = item.Id,
                                StopDetailId = item.StopDetailId,
                                ItemDetail = item,
                                ScanDatetime = ApplicationStateService.GetCurrentDateTime(false),
                                ScanNote = "Mobile API",
                                DriverId = ApplicationStateService.SignedInDriverDetail.Id,
                                RecordCreated = ApplicationStateService.GetCurrentDateTime(true),
                                GeoLAt = ItemDeliveryGeoLocation != null ? (decimal)ItemDeliveryGeoLocation.Latitude : 0,
                                GeoLong = ItemDeliveryGeoLocation != null ? (decimal)ItemDeliveryGeoLocation.Longitude : 0,
                                ScanTypeId = scanTypeId,
                                IsServerUpdated = false,
                                Barcode = item.Barcode
                            };

                            // Each manual receipt adds one to the count instead of recomputing it
                            // from BarCodeData, since the rows are only removed after the loop.
                            RemainScanPiecesCount += 1;
                            ItemScanEventList.Add(updatedItemScanEvent);
                            UpdateItemScans(item, updatedItemScanEvent);

                            // Unlike a barcode scan, this path checks connectivity on its own and
                            // caches and queues the event when the connection is down, without
                            // changing IsWorkInOffline.
                            if (ApplicationStateService.IsWorkInOffline == null && ConnectivityService.CheckConnectivity())
                            {
                                updatedItemScanEvent = await ItemScanEventService.AddItemScanEvent(updatedItemScanEvent, true);
                                if (updatedItemScanEvent.Id == 0)
                                {
                                    ApplicationStateService.ItemScanEventsToSend.Add(updatedItemScanEvent);
                                }
                            }
                            else
                            {
                                ItemScanEventService.AddToItemScansCache(updatedItemScanEvent);
                                ApplicationStateService.ItemScanEventsToSend.Add(updatedItemScanEvent);
                            }

                            ApplicationStateService.UpdateItemScanEvent(updatedItemScanEvent);
                        }
                    }
                }
                // Runs only if the loop finished without an exception. A failure partway leaves
                // every row in place, including rows that were already recorded.
                BarCodeData = new ObservableCollection<BarCodeResult>(BarCodeData.Where(x => !x.IsManualChecked));
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            IsBusy = false;
        }
        #endregion
        #region MESSAGES UI

        public ICommand OpenMessagesUICommand => new DelegateCommand(HandleOpenMessagesUIClick);
        /// <summary>
        /// Navigation is awaited here, so busy stays set until the messages page has been pushed.
        /// </summary>
        public async void HandleOpenMessagesUIClick()
        {
            IsBusy = true;
            await NavigationService.NavigateAsync(PageUris.DriverMessagesPagePageUri);
            IsBusy = false;
        }

        #endregion
    }
}
