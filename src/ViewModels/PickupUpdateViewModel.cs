using AutoMapper;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using TaldeNo.Models;
using TaldeNo.Services;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of recording a pickup: the pieces and pallets picked up, the pro label put on the
/// freight, the BOL check, who handed the freight over and notes. The stop arrives as "stop" with
/// its arrive time already sent, and is saved as picked up (Status 30) the way a delivery is:
/// to the server when online, else to the queue.
/// </summary>
public class PickupUpdateViewModel : BaseViewModel
{
    public PickupUpdateViewModel(INavigationService navigationService, IApplicationStateService applicationStateService, IStopService stopService, IConnectivityService connectivityService, IGeoLocationService geoLocationService, IPageDialogService pageDialogService, IMapper mapper) : base(navigationService)
    {
        ApplicationStateService = applicationStateService;
        StopService = stopService;
        ConnectivityService = connectivityService;
        GeoLocationService = geoLocationService;
        PageDialogService = pageDialogService;
        Mapper = mapper;
    }

    public IApplicationStateService ApplicationStateService { get; }
    public IStopService StopService { get; }
    public IConnectivityService ConnectivityService { get; }
    public IGeoLocationService GeoLocationService { get; }
    public IPageDialogService PageDialogService { get; }
    public IMapper Mapper { get; }

    private MobileStopViewModel _stop;
    public MobileStopViewModel Stop
    {
        get => _stop;
        set => SetProperty(ref _stop, value);
    }

    private int _actualPuPcs;
    public int ActualPuPcs
    {
        get => _actualPuPcs;
        set => SetProperty(ref _actualPuPcs, value);
    }

    private int _actualPuPallets;
    public int ActualPuPallets
    {
        get => _actualPuPallets;
        set => SetProperty(ref _actualPuPallets, value);
    }

    private string _proLabelNumber;
    public string ProLabelNumber
    {
        get => _proLabelNumber;
        set => SetProperty(ref _proLabelNumber, value);
    }

    private int _proLabelLength;
    /// <summary>
    /// The length every pro label number has: the setting "pu_pro_length", else 9.
    /// </summary>
    public int ProLabelLength
    {
        get => _proLabelLength;
        set => SetProperty(ref _proLabelLength, value);
    }

    private bool _bolVerified;
    public bool BolVerified
    {
        get => _bolVerified;
        set => SetProperty(ref _bolVerified, value);
    }

    private string _pickupReceivedBy;
    public string PickupReceivedBy
    {
        get => _pickupReceivedBy;
        set => SetProperty(ref _pickupReceivedBy, value);
    }

    private string _pickupNotes;
    public string PickupNotes
    {
        get => _pickupNotes;
        set => SetProperty(ref _pickupNotes, value);
    }

    /// <summary>
    /// The form starts from the stop, with the required pieces and pallets as the picked up ones.
    /// </summary>
    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        Stop = Mapper.Map<MobileStopViewModel>(parameters["stop"]);
        ActualPuPcs = Stop.ActualPuPcs ?? Stop.ReqPuPcs ?? 0;
        ActualPuPallets = Stop.ActualPuPallets ?? Stop.ReqPuPallets ?? 0;
        ProLabelNumber = Stop.ProLabelNumber;
        BolVerified = Stop.BolVerified ?? false;
        PickupReceivedBy = Stop.PickupReceivedBy;
        PickupNotes = Stop.PickupNotes;
        var proLengthSetting = ApplicationStateService.ConfigSettings?.FirstOrDefault(x => x.Setting == "pu_pro_length");
        ProLabelLength = proLengthSetting != null ? Convert.ToInt32(proLengthSetting.ValueForSetting) : 9;
    }

    public ICommand UpdatePickupCommand => new DelegateCommand(HandleUpdatePickupClick);
    /// <summary>
    /// The pro label number must have its full length and, when it is not the stop's own, be on
    /// no other stop. The stop is then sent, or queued when offline or when the send fails, and
    /// the page goes back.
    /// </summary>
    public async void HandleUpdatePickupClick()
    {
        try
        {
            if (ProLabelNumber == null || ProLabelNumber.Length != ProLabelLength)
            {
                await PageDialogService.DisplayAlertAsync("Alert", $"Pro number must be {ProLabelLength} characters long.", "Okay");
                return;
            }
            // The server names the stop that already has this pro number; empty means none does,
            // and null means it could not be asked. The stop's own pro number is on this stop.
            var proNumberInUse = ProLabelNumber == Stop.ProLabelNumber ? null : await StopService.StopProNumberValidation(ProLabelNumber);
            if (!string.IsNullOrEmpty(proNumberInUse))
            {
                await PageDialogService.DisplayAlertAsync("Alert", proNumberInUse, "Okay");
                return;
            }
            IsBusy = true;
            var stopToUpdate = Mapper.Map<MobileStop>(Stop);
            stopToUpdate.ActualPuPcs = ActualPuPcs;
            stopToUpdate.ActualPuPallets = ActualPuPallets;
            stopToUpdate.ProLabelNumber = ProLabelNumber;
            stopToUpdate.BolVerified = BolVerified;
            stopToUpdate.PickupReceivedBy = PickupReceivedBy;
            stopToUpdate.PickupNotes = PickupNotes;
            stopToUpdate.Status = (int)Utils.StopStatus.Delivered;
            stopToUpdate.PickupActualDatetime = ApplicationStateService.GetCurrentDateTime(true);
            stopToUpdate.PickupDepartTime = ApplicationStateService.GetCurrentDateTime(true);
            stopToUpdate.DeliverySyncDate = ApplicationStateService.GetCurrentDateTime(true);
            var location = await GeoLocationService.GetLocationAsync();
            if (location != null)
            {
                stopToUpdate.DeliveryGeoLAt = (decimal)location.Latitude;
                stopToUpdate.DeliveryGeoLong = (decimal)location.Longitude;
            }
            try
            {
                if (ApplicationStateService.IsWorkInOffline == null || !ApplicationStateService.IsWorkInOffline.Value)
                {
                    if (!ConnectivityService.IsOnline)
                    {
                        await PageDialogService.DisplayAlertAsync("Notice", "You delivered this last stop while in OFFLINE mode.\u00A0 Your delivery data is saved on your local device but will not upload to the server until you get an internet connection and go back ONLINE.", "Okay");
                        ApplicationStateService.SaveStopToCache(stopToUpdate);
                    }
                    else if (!await StopService.UpdateStop(stopToUpdate))
                    {
                        ApplicationStateService.SaveStopToCache(stopToUpdate);
                    }
                }
                else
                {
                    ApplicationStateService.SaveStopToCache(stopToUpdate);
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                ApplicationStateService.SaveStopToCache(stopToUpdate);
            }
            ApplicationStateService.UpdateStop(stopToUpdate);
            IsBusy = false;
            await NavigationService.GoBackAsync();
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
        IsBusy = false;
    }

    public ICommand CloseCommand => new DelegateCommand(HandleCloseCommandClick);
    public async void HandleCloseCommandClick()
    {
        await NavigationService.GoBackAsync();
    }
}
