using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using TaldeNo.Constants;
using TaldeNo.Models;
using TaldeNo.PubSubEvents;
using TaldeNo.Services;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of the device settings and diagnostics: the Bluetooth scanner the scan pages connect
/// to, the picture quality photos are saved at, sending the local data now, and the device's id,
/// app version and system time.
/// </summary>
public class DiagnosticsPageViewModel : BaseViewModel
{
    public DiagnosticsPageViewModel(INavigationService navigationService,
        IApplicationStateService applicationStateService, IBluetoothSerialService bluetoothSerialService,
        IDeviceInfoService deviceInfoService, IEventAggregator eventAggregator) : base(navigationService)
    {
        ApplicationStateService = applicationStateService;
        BluetoothSerialService = bluetoothSerialService;
        DeviceInfoService = deviceInfoService;
        EventAggregator = eventAggregator;

        BthDevices = BluetoothSerialService.PairedDevices();
        SelectedBthDevice = ApplicationStateService.ScannerName;
        IsScannerConnected = ApplicationStateService.IsScannerConnect;
        // Set on the field, so showing the saved value does not save it again.
        _selectedPictureQuality = ApplicationStateService.GetPictureQualityValue();
        DeviceId = DeviceInfoService.GetUniqueNumber();
    }

    #region PROPERTIES

    public IApplicationStateService ApplicationStateService { get; }
    public IBluetoothSerialService BluetoothSerialService { get; }
    public IDeviceInfoService DeviceInfoService { get; }
    public IEventAggregator EventAggregator { get; }

    ObservableCollection<string> _bthDevices;
    /// <summary>
    /// Names of the paired Bluetooth devices.
    /// </summary>
    public ObservableCollection<string> BthDevices
    {
        get => _bthDevices;
        set => SetProperty(ref _bthDevices, value);
    }

    string _selectedBthDevice;
    public string SelectedBthDevice
    {
        get => _selectedBthDevice;
        set => SetProperty(ref _selectedBthDevice, value);
    }

    bool _isScannerConnected;
    public bool IsScannerConnected
    {
        get => _isScannerConnected;
        set => SetProperty(ref _isScannerConnected, value);
    }

    /// <summary>
    /// The qualities a photo can be saved at, 1 being the full quality.
    /// </summary>
    public List<double> PictureQualityList { get; } = new List<double> { 0.25, 0.5, 0.75, 1 };

    double _selectedPictureQuality;
    /// <summary>
    /// Saved for the signed-in driver as soon as it is chosen; GetPictureQualityValue reads it.
    /// </summary>
    public double SelectedPictureQuality
    {
        get => _selectedPictureQuality;
        set
        {
            if (SetProperty(ref _selectedPictureQuality, value))
            {
                SavePictureQuality();
            }
        }
    }

    string _deviceId;
    public string DeviceId
    {
        get => _deviceId;
        set => SetProperty(ref _deviceId, value);
    }

    UnknownFreightIssue _unknownFreightIssue;
    /// <summary>
    /// The issue of the freight issue page, when it opened this page.
    /// </summary>
    public UnknownFreightIssue UnknownFreightIssue
    {
        get => _unknownFreightIssue;
        set => SetProperty(ref _unknownFreightIssue, value);
    }

    #endregion

    #region PAGE EVENTS

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        UnknownFreightIssue = parameters["FreightIssue"] as UnknownFreightIssue;
        ApplicationStateService.UnsubscribeEvents();
        ApplicationStateService.ScannerConnectSubscriptionToken = EventAggregator
            .GetEvent<ScannerConnectionStateEvent>()
            .Subscribe(HandledScannerConnectionState);
    }

    /// <summary>
    /// Hands the freight issue back to the issue page it came from, marked as a return.
    /// </summary>
    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        if (UnknownFreightIssue != null)
        {
            parameters.Add("FreightIssue", UnknownFreightIssue);
            parameters.Add("IsNaviFromBack", true);
        }
    }

    private void HandledScannerConnectionState(string connectionStatus)
    {
        if (!string.IsNullOrWhiteSpace(connectionStatus))
        {
            ApplicationStateService.IsScannerConnect = connectionStatus.ToUpper() == "CONNECTED";
            IsScannerConnected = ApplicationStateService.IsScannerConnect;
        }
    }

    private async void SavePictureQuality()
    {
        try
        {
            await SecureStorage.SetAsync($"QualityValueFor{ApplicationStateService.SignedInDriverDetail?.DriverNumber}", SelectedPictureQuality.ToString());
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    #endregion

    #region SCANNER CONNECTION

    /// <summary>
    /// Saves the chosen scanner, which the scan pages then connect to, and connects it.
    /// </summary>
    public ICommand ConnectScannerCommand => new DelegateCommand(HandleConnectScannerClick);
    public async void HandleConnectScannerClick()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(SelectedBthDevice))
            {
                ApplicationStateService.ScannerName = SelectedBthDevice;
                await SecureStorage.SetAsync(nameof(ApplicationConstants.ScannerName), SelectedBthDevice);
                BluetoothSerialService.Start(SelectedBthDevice);
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    public ICommand DisconnectScannerCommand => new DelegateCommand(HandleDisconnectScannerClick);
    public void HandleDisconnectScannerClick()
    {
        BluetoothSerialService.Cancel();
        ApplicationStateService.IsScannerConnect = false;
        IsScannerConnected = false;
    }

    #endregion

    #region SEND LOCAL DATA

    /// <summary>
    /// Sends the queued stops, images, scans, items, freight issues and GPS data in the background
    /// when online.
    /// </summary>
    public ICommand ResetLocalDataCommand => new DelegateCommand(HandleResetLocalDataClick);
    public void HandleResetLocalDataClick()
    {
        ApplicationStateService.ResetLocalData();
    }

    #endregion

    #region GO BACK

    public ICommand GoBackCommand => new DelegateCommand(HandleGoBackClick);
    public async void HandleGoBackClick()
    {
        await NavigationService.GoBackAsync();
    }

    #endregion
}
