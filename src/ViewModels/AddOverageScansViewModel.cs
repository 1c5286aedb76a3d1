using System.Collections.ObjectModel;
using System.Windows.Input;
using AutoMapper;
using Microsoft.AppCenter.Crashes;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using TaldeNo.Models;
using TaldeNo.PubSubEvents;
using TaldeNo.Services;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of the overage pieces found at a stop beyond its list. Each barcode scanned or typed
/// becomes a piece of the stop, sent to the server, or queued while offline; a piece added can be
/// deleted again the same way.
/// </summary>
public class AddOverageScansViewModel : BaseViewModel
{
    private string _barcode;
    private MobileStopViewModel _stop;
    private ObservableCollection<ItemDetail> _overageItems = new ObservableCollection<ItemDetail>();

    public AddOverageScansViewModel(INavigationService navigationService, IApplicationStateService applicationStateService,
        IEventAggregator eventAggregator, IConnectivityService connectivityService, IStopService stopService,
        IPageDialogService pageDialogService, IMapper mapper, IBluetoothSerialService bluetoothSerialService) : base(navigationService)
    {
        ApplicationStateService = applicationStateService;
        EventAggregator = eventAggregator;
        ConnectivityService = connectivityService;
        StopService = stopService;
        PageDialogService = pageDialogService;
        Mapper = mapper;
        BluetoothSerialService = bluetoothSerialService;
    }

    public IApplicationStateService ApplicationStateService { get; }
    public IEventAggregator EventAggregator { get; }
    public IConnectivityService ConnectivityService { get; }
    public IStopService StopService { get; }
    public IPageDialogService PageDialogService { get; }
    public IMapper Mapper { get; }
    public IBluetoothSerialService BluetoothSerialService { get; }

    /// <summary>
    /// The barcode scanned or typed.
    /// </summary>
    public string Barcode
    {
        get => _barcode;
        set => SetProperty(ref _barcode, value);
    }

    public MobileStopViewModel Stop
    {
        get => _stop;
        set => SetProperty(ref _stop, value);
    }

    /// <summary>
    /// The overage pieces added to the stop.
    /// </summary>
    public ObservableCollection<ItemDetail> OverageItems
    {
        get => _overageItems;
        set => SetProperty(ref _overageItems, value);
    }

    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        parameters.Add("stop", Stop);
        parameters.Add("IsNaviFromBack", true);
    }

    public override async void OnNavigatedTo(INavigationParameters parameters)
    {
        Stop = Mapper.Map<MobileStopViewModel>(parameters["stop"]);
        Stop.ItemDetail ??= new List<ItemDetail>();
        OverageItems = new ObservableCollection<ItemDetail>(Stop.ItemDetail.Where(x => x.IsManualItem));

        // The paired scanner's codes come here while this page is open; the saved scanner is
        // connected when it is not yet.
        ApplicationStateService.UnsubscribeEvents();
        ApplicationStateService.ScannerConnectSubscriptionToken = EventAggregator.GetEvent<ScannerConnectionStateEvent>()
            .Subscribe(HandledScannerConnectionState);
        ApplicationStateService.BarCodeScanSubscriptionToken = EventAggregator.GetEvent<BarCodeCaptureEvent>()
            .Subscribe(HandledBarCodeCapture);

        if (string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
        {
            ApplicationStateService.ScannerName = await SecureStorage.GetAsync("ScannerName");
        }
        if (!ApplicationStateService.IsScannerConnect && !string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
        {
            BluetoothSerialService.Start(ApplicationStateService.ScannerName);
        }
    }

    private void HandledScannerConnectionState(string connectionStatus)
    {
        if (!string.IsNullOrWhiteSpace(connectionStatus))
        {
            ApplicationStateService.IsScannerConnect = connectionStatus.ToUpper() == "CONNECTED";
        }
    }

    /// <summary>
    /// A scanned code is added as a piece at once.
    /// </summary>
    private void HandledBarCodeCapture(string barcode)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Barcode = barcode;
            HandleAddPieceClick();
        });
    }

    /// <summary>
    /// Online means neither offline mode nor a lost connection.
    /// </summary>
    private bool IsOnline()
    {
        return ApplicationStateService.IsWorkInOffline != true && ConnectivityService.CheckConnectivity();
    }

    public ICommand AddPieceCommand => new DelegateCommand(HandleAddPieceClick);

    /// <summary>
    /// The barcode becomes a new piece of the stop (Id 0 until the server has it), sent with
    /// AddNewPieces, or queued in "StopItemsToSend" when offline or when the server refuses it.
    /// </summary>
    public async void HandleAddPieceClick()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(Barcode))
            {
                await PageDialogService.DisplayAlertAsync("Alert", "Please scan or enter the piece barcode", "Okay");
                return;
            }
            var item = new ItemDetail
            {
                Id = 0,
                StopDetailId = Stop.Id,
                Barcode = Barcode.Trim(),
                ItemDescription = "Overage piece",
                RecordCreated = ApplicationStateService.GetCurrentDateTime(true),
                IsManualItem = true,
                IsLoadScanned = true
            };
            Barcode = string.Empty;
            Stop.ItemDetail.Add(item);
            OverageItems.Add(item);
            var items = new List<ItemDetail> { item };
            if (!IsOnline() || !await StopService.AddNewPieces(items))
            {
                await StopService.AddStopItemsToSendCache(items);
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    public ICommand DeletePieceCommand => new DelegateCommand<ItemDetail>(HandleDeletePieceClick);

    /// <summary>
    /// The piece is deleted on the server with DeletePiece, or queued in "DeletedStopItemsToSend"
    /// when offline or when the server refuses it.
    /// </summary>
    public async void HandleDeletePieceClick(ItemDetail item)
    {
        try
        {
            Stop.ItemDetail.Remove(item);
            OverageItems.Remove(item);
            if (!IsOnline() || !await StopService.DeletePiece(item))
            {
                StopService.AddDeletedStopItemsToSendCache(item);
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    public ICommand CloseCommand => new DelegateCommand(HandleCloseCommandClick);
    public async void HandleCloseCommandClick()
    {
        await NavigationService.GoBackAsync();
    }
}
