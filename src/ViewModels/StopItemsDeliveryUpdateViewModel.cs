using System.Collections.ObjectModel;
using System.Windows.Input;
using AutoMapper;
using Microsoft.AppCenter.Crashes;
using Plugin.Maui.Audio;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using TaldeNo.Models;
using TaldeNo.PubSubEvents;
using TaldeNo.Services;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of the item scans of a stop's delivery. Each piece of the stop (its ItemDetail) is
/// scanned by the paired scanner or the camera (scan type 20) or ticked by hand (21); each scan is
/// sent, or queued while offline, and counted in the stop's ScannedDelPcs. The delivery itself is
/// then recorded on the delivery page.
/// </summary>
public class StopItemsDeliveryUpdateViewModel : BaseViewModel
{
    public StopItemsDeliveryUpdateViewModel(INavigationService navigationService,
        IApplicationStateService applicationStateService, IItemScanEventService itemScanEventService,
        IEventAggregator eventAggregator, IBluetoothSerialService bluetoothSerialService,
        IConnectivityService connectivityService, IGeoLocationService geoLocationService,
        IPageDialogService pageDialogService, IMapper mapper) : base(navigationService)
    {
        ApplicationStateService = applicationStateService;
        ItemScanEventService = itemScanEventService;
        EventAggregator = eventAggregator;
        BluetoothSerialService = bluetoothSerialService;
        ConnectivityService = connectivityService;
        GeoLocationService = geoLocationService;
        PageDialogService = pageDialogService;
        Mapper = mapper;
    }

    #region PROPERTIES

    public IApplicationStateService ApplicationStateService { get; }
    public IItemScanEventService ItemScanEventService { get; }
    public IEventAggregator EventAggregator { get; }
    public IBluetoothSerialService BluetoothSerialService { get; }
    public IConnectivityService ConnectivityService { get; }
    public IGeoLocationService GeoLocationService { get; }
    public IPageDialogService PageDialogService { get; }
    public IMapper Mapper { get; }

    private Location _itemDeliveryGeoLocation;

    private MobileStopViewModel _stop;
    public MobileStopViewModel Stop
    {
        get => _stop;
        set => SetProperty(ref _stop, value);
    }

    private List<ItemDetail> _itemsList = new List<ItemDetail>();
    /// <summary>
    /// The stop's pieces to deliver.
    /// </summary>
    public List<ItemDetail> ItemsList
    {
        get => _itemsList;
        set => SetProperty(ref _itemsList, value);
    }

    private ObservableCollection<BarCodeResult> _barCodeData = new ObservableCollection<BarCodeResult>();
    /// <summary>
    /// One row per piece with its scan state.
    /// </summary>
    public ObservableCollection<BarCodeResult> BarCodeData
    {
        get => _barCodeData;
        set => SetProperty(ref _barCodeData, value);
    }

    private int _scannedPiecesCount;
    public int ScannedPiecesCount
    {
        get => _scannedPiecesCount;
        set => SetProperty(ref _scannedPiecesCount, value);
    }

    private string _barcodeData;
    /// <summary>
    /// The last barcode read.
    /// </summary>
    public string BarcodeData
    {
        get => _barcodeData;
        set => SetProperty(ref _barcodeData, value);
    }

    private bool _isScannerConnected;
    public bool IsScannerConnected
    {
        get => _isScannerConnected;
        set => SetProperty(ref _isScannerConnected, value);
    }

    private string _selectedBthDevice;
    public string SelectedBthDevice
    {
        get => _selectedBthDevice;
        set => SetProperty(ref _selectedBthDevice, value);
    }

    private bool _isManualDelivery;
    public bool IsManualDelivery
    {
        get => _isManualDelivery;
        set => SetProperty(ref _isManualDelivery, value);
    }

    #endregion

    #region PAGE EVENTS

    /// <summary>
    /// The stop is read on the first arrival. A delivery that comes back with "completestopid" is
    /// passed on back to the stop's details; the camera comes back with the codes it read.
    /// </summary>
    public override async void OnNavigatedTo(INavigationParameters parameters)
    {
        if (parameters["completestopid"] != null)
        {
            await NavigationService.GoBackAsync(new NavigationParameters { { "completestopid", parameters["completestopid"] } });
            return;
        }
        ApplicationStateService.UnsubscribeEvents();
        IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
        ApplicationStateService.NewMessageSubscriptionToken = EventAggregator.GetEvent<DriverMessagesEvent>().Subscribe(UpdateNewMessageStatus);
        ApplicationStateService.ScannerConnectSubscriptionToken = EventAggregator.GetEvent<ScannerConnectionStateEvent>().Subscribe(HandledScannerConnectionState);
        ApplicationStateService.BarCodeScanSubscriptionToken = EventAggregator.GetEvent<BarCodeCaptureEvent>().Subscribe(HandledScannerBarCode);

        // Only the offline state the app chose by itself ends when the connection is back.
        if (ApplicationStateService.IsWorkInOffline == false && ConnectivityService.CheckConnectivity())
        {
            ApplicationStateService.IsWorkInOffline = null;
        }
        IsConnectionAvailable = ApplicationStateService.IsWorkInOffline != null;
        ConnectivityStatusText = IsConnectionAvailable ? "Offline" : "ONLINE";

        if (Stop == null)
        {
            Stop = Mapper.Map<MobileStopViewModel>(parameters["stop"]);
            ItemsList = Stop.ItemDetail?.ToList() ?? new List<ItemDetail>();
        }
        LoadBarCodeData();
        _ = GetGeoLocation();

        if (string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
        {
            ApplicationStateService.ScannerName = await SecureStorage.GetAsync("ScannerName");
        }
        SelectedBthDevice = ApplicationStateService.ScannerName;
        IsScannerConnected = ApplicationStateService.IsScannerConnect;
        if (!IsScannerConnected && !string.IsNullOrWhiteSpace(SelectedBthDevice))
        {
            BluetoothSerialService.Start(SelectedBthDevice);
        }

        if (parameters["UniqueScansList"] is List<string> scans)
        {
            foreach (string barcode in scans)
            {
                await HandledBarCodeCapture(barcode);
            }
        }
    }

    private async Task GetGeoLocation()
    {
        var location = await GeoLocationService.GetLocationAsync();
        if (location != null)
        {
            _itemDeliveryGeoLocation = location;
        }
    }

    /// <summary>
    /// The delivery scan (type 20 or 21) of the piece, from its own events or the session's.
    /// </summary>
    private ItemScanEvent DeliveryScan(ItemDetail item)
    {
        return item.ItemScanEvent.Concat(ApplicationStateService.ItemScanEvents.ToList())
            .FirstOrDefault(x => x.ItemDetailId == item.Id && (x.ScanTypeId == (int)Utils.ScanTypesFormat.DeliveryScan || x.ScanTypeId == (int)Utils.ScanTypesFormat.DeliveryScanManual));
    }

    /// <summary>
    /// Rebuilds the rows and the stop's count of scanned pieces.
    /// </summary>
    private void LoadBarCodeData()
    {
        BarCodeData = new ObservableCollection<BarCodeResult>(ItemsList.Select(item =>
        {
            var scan = DeliveryScan(item);
            return new BarCodeResult
            {
                ScanResult = item.Barcode,
                ItemDescription = item.ItemDescription,
                ItemScansStatus = scan == null ? "Pending" : scan.ScanTypeId == (int)Utils.ScanTypesFormat.DeliveryScan ? "Scanned" : "Manual",
                color = scan == null ? "Black" : "Green",
                IsStartManualProcess = IsManualDelivery && scan == null
            };
        }));
        Stop.ScannedDelPcs = ScannedPiecesCount = BarCodeData.Count(x => x.ItemScansStatus != "Pending");
    }

    private void HandledScannerConnectionState(string connectionStatus)
    {
        if (!string.IsNullOrWhiteSpace(connectionStatus))
        {
            ApplicationStateService.IsScannerConnect = connectionStatus.ToUpper() == "CONNECTED";
            IsScannerConnected = ApplicationStateService.IsScannerConnect;
        }
    }

    /// <summary>
    /// Drivers who are not admins answer their open messages first.
    /// </summary>
    private bool IsBlockedByNewMessage()
    {
        return ApplicationStateService.SignedInDriverDetail.IsAdmin != true && (IsNewMessageAvailable || ApplicationStateService.IsNewMessageAvailable);
    }

    #endregion

    #region BARCODE

    /// <summary>
    /// The scanner publishes from its own thread; the rows are changed on the main thread.
    /// </summary>
    private void HandledScannerBarCode(string barcode)
    {
        MainThread.BeginInvokeOnMainThread(() => _ = HandledBarCodeCapture(barcode));
    }

    /// <summary>
    /// A barcode of a piece still to scan is recorded as a delivery scan; any other is refused
    /// with the error sound (a piece already scanned gets the success sound).
    /// </summary>
    private async Task HandledBarCodeCapture(string barcode)
    {
        try
        {
            if (IsBlockedByNewMessage())
            {
                return;
            }
            BarcodeData = barcode.Trim();
            ItemDetail item = ItemsList.FirstOrDefault(x => x.Barcode.ToUpper() == BarcodeData.ToUpper());
            bool isPending = item != null && DeliveryScan(item) == null;
            var audioPlayer = AudioManager.Current.CreatePlayer(await FileSystem.OpenAppPackageFileAsync(item != null ? "shortdign.wav" : "shorterror.mp3"));
            audioPlayer.Play();
            if (isPending)
            {
                // Losing the connection switches the app to offline by itself.
                if (!ConnectivityService.CheckConnectivity() && ApplicationStateService.IsWorkInOffline == null)
                {
                    ApplicationStateService.IsWorkInOffline = false;
                    IsConnectionAvailable = true;
                    ConnectivityStatusText = "Offline";
                }
                await InsertItemScan(item, (int)Utils.ScanTypesFormat.DeliveryScan);
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    /// <summary>
    /// Sends the scan, or queues it when offline or when the server did not store it.
    /// </summary>
    private async Task InsertItemScan(ItemDetail item, int scanType)
    {
        ItemScanEvent itemScanEvent = new ItemScanEvent
        {
            Id = 0,
            ItemDetailId = item.Id,
            StopDetailId = item.StopDetailId,
            StopEventId = Stop.stop_event_id,
            ScanDatetime = ApplicationStateService.GetCurrentDateTime(false),
            ScanNote = "Mobile API",
            DriverId = ApplicationStateService.SignedInDriverDetail.Id,
            RecordCreated = ApplicationStateService.GetCurrentDateTime(true),
            GeoLAt = _itemDeliveryGeoLocation != null ? (decimal)_itemDeliveryGeoLocation.Latitude : 0,
            GeoLong = _itemDeliveryGeoLocation != null ? (decimal)_itemDeliveryGeoLocation.Longitude : 0,
            ScanTypeId = scanType,
            IsServerUpdated = false,
            Barcode = item.Barcode
        };
        item.ItemScanEvent.Add(itemScanEvent);
        LoadBarCodeData();
        if (ApplicationStateService.IsWorkInOffline == null && ConnectivityService.CheckConnectivity())
        {
            itemScanEvent = await ItemScanEventService.AddItemScanEvent(itemScanEvent, true);
            if (itemScanEvent.Id == 0)
            {
                ApplicationStateService.ItemScanEventsToSend.Add(itemScanEvent);
            }
        }
        else
        {
            ItemScanEventService.AddToItemScansCache(itemScanEvent);
            ApplicationStateService.ItemScanEventsToSend.Add(itemScanEvent);
        }
        ApplicationStateService.UpdateItemScanEvent(itemScanEvent);
    }

    #endregion

    #region COMMANDS

    public ICommand ToggleDeliveryProcessCommand => new DelegateCommand(HandleToggleDeliveryProcessButtonClick);
    /// <summary>
    /// Manual mode shows a tick box on each piece still to scan.
    /// </summary>
    public void HandleToggleDeliveryProcessButtonClick()
    {
        if (IsBlockedByNewMessage())
        {
            ShowOpenMessagesAlert(PageDialogService);
            return;
        }
        IsManualDelivery = !IsManualDelivery;
        LoadBarCodeData();
    }

    public ICommand UpdateItemDeliveryTypeCommandGo => new DelegateCommand(HandleItemDeliveryTypeClickGo);
    /// <summary>
    /// Each ticked piece gets a manual delivery scan (type 21).
    /// </summary>
    public async void HandleItemDeliveryTypeClickGo()
    {
        if (IsBlockedByNewMessage())
        {
            ShowOpenMessagesAlert(PageDialogService);
            return;
        }
        try
        {
            foreach (var result in BarCodeData.Where(x => x.IsManualChecked).ToList())
            {
                await InsertItemScan(ItemsList.First(x => x.Barcode == result.ScanResult), (int)Utils.ScanTypesFormat.DeliveryScanManual);
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    public ICommand ScanningWithCameraCommand => new DelegateCommand(HandleScanningWithCameraClick);
    /// <summary>
    /// The camera is given the pieces still to scan and all of the stop's pieces.
    /// </summary>
    public async void HandleScanningWithCameraClick()
    {
        if (IsBlockedByNewMessage())
        {
            ShowOpenMessagesAlert(PageDialogService);
            return;
        }
        var navigationParameters = new NavigationParameters
        {
            { "stop", Stop },
            { "Items", ItemsList.Where(x => DeliveryScan(x) == null).ToList() },
            { "TotalItems", ItemsList },
            { "IsStopServerUpdate", true }
        };
        await NavigationService.NavigateAsync(PageUris.CameraScannerPageUri, navigationParameters);
    }

    public ICommand ClickOnlineStatusCommand => new DelegateCommand(HandleClickOnlineStatusClick);
    /// <summary>
    /// A tap on "ONLINE" works offline; on "Offline" it opens the cache upload page.
    /// </summary>
    public async void HandleClickOnlineStatusClick()
    {
        if (ConnectivityStatusText == "ONLINE")
        {
            ApplicationStateService.IsWorkInOffline = true;
            IsConnectionAvailable = true;
            ConnectivityStatusText = "Offline";
        }
        else
        {
            var navigationParameters = new NavigationParameters
            {
                { "stop", Mapper.Map<MobileStop>(Stop) },
                { "ItemDetailList", ItemsList },
                { "ScanType", (int)Utils.ScanTypesFormat.DeliveryScan }
            };
            await NavigationService.NavigateAsync(PageUris.UpdateCachePageUri, navigationParameters);
        }
    }

    public ICommand UpdateDeliveryCommand => new DelegateCommand(HandleUpdateDeliveryClick);
    /// <summary>
    /// The delivery is recorded on the delivery page, with the stop and its scanned pieces.
    /// </summary>
    public async void HandleUpdateDeliveryClick()
    {
        await NavigationService.NavigateAsync(PageUris.DeliveryUpdatePageUri, new NavigationParameters { { "stop", Stop } });
    }

    public ICommand CloseCommand => new DelegateCommand(HandleCloseCommandClick);
    public async void HandleCloseCommandClick()
    {
        await NavigationService.GoBackAsync();
    }

    #endregion
}
