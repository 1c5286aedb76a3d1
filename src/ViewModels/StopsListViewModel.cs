using AutoMapper;
using System.Collections.ObjectModel;
using System.Windows.Input;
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
/// View model of the driver's stops of the chosen manifest. The rows come from
/// ApplicationStateService.MobileStops, which the sync fills, and are redrawn each time the sync
/// publishes MobileStopsChangedEvent. Pickups of one pickup stop name share one row.
/// </summary>
public class StopsListViewModel : BaseViewModel
{
    #region === Constructor ===
    public StopsListViewModel(INavigationService navigationService,
        IApplicationStateService applicationStateService,
        IDriverService driverService,
        IGeoLocationService geoLocationService,
        IDeviceInfoService deviceInfoService,
        IPageDialogService pageDialogService, IMapper mapper, IEventAggregator eventAggregator)
        : base(navigationService)
    {
        ApplicationStateService = applicationStateService;
        DriverService = driverService;
        GeoLocationService = geoLocationService;
        DeviceInfoService = deviceInfoService;
        PageDialogService = pageDialogService;
        Mapper = mapper;
        EventAggregator = eventAggregator;
        IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
        this.DriverInfo = ApplicationStateService.SignedInDriverDetail?.FirstName + " " + ApplicationStateService.SignedInDriverDetail?.LastName;
        this.DriverNumber = ApplicationStateService.SignedInDriverDetail?.DriverNumber ?? "";
        this.DriverManifestInfo = "Manifest : " + (ApplicationStateService.SignedInDriverDetail?.ManifestNumber ?? "Pending");
    }
    #endregion
    #region === Public Variables ===
    private bool _drawerStatus;
    public bool DrawerStatus
    {
        get => _drawerStatus;
        set => SetProperty(ref _drawerStatus, value);
    }

    private ObservableCollection<MobileStopViewModel> _stopsList = new ObservableCollection<MobileStopViewModel>();
    public ObservableCollection<MobileStopViewModel> StopsList
    {
        get => _stopsList;
        set => SetProperty(ref _stopsList, value);
    }

    public IApplicationStateService ApplicationStateService { get; }
    public IDriverService DriverService { get; }
    public IGeoLocationService GeoLocationService { get; }
    public IDeviceInfoService DeviceInfoService { get; }
    public IPageDialogService PageDialogService { get; }
    public IMapper Mapper { get; }
    public IEventAggregator EventAggregator { get; }
    #endregion
    #region === Methods ===
    /// <summary>
    /// Subscribes to messages and stop changes again (earlier subscriptions are dropped first),
    /// draws the stops held now and asks the sync for the server's, whose event redraws the list.
    /// </summary>
    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        DrawerStatus = false;
        ApplicationStateService.UnsubscribeEvents();
        IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
        ApplicationStateService.NewMessageSubscriptionToken = EventAggregator.GetEvent<DriverMessagesEvent>().Subscribe(UpdateNewMessageStatus);
        ApplicationStateService.StopChangeSubscriptionToken = EventAggregator.GetEvent<MobileStopsChangedEvent>().Subscribe(HandleMobileStopsChanged);
        PopulateList();
        _ = ApplicationStateService.SyncWithApi();
    }

    /// <summary>
    /// The sync publishes from a background thread, so the list is redrawn on the main thread.
    /// </summary>
    private void HandleMobileStopsChanged(List<MobileStop> mobileStops)
    {
        MainThread.BeginInvokeOnMainThread(PopulateList);
    }

    /// <summary>
    /// Rebuilds StopsList from the driver's stops on the chosen manifest (all of the driver's
    /// when no manifest number is set), in stop order, each row presented as the pickup list
    /// presents its rows. A pickup row stands for every pickup with its pickup stop name.
    /// </summary>
    private void PopulateList()
    {
        try
        {
            var driver = ApplicationStateService.SignedInDriverDetail;
            var stops = Mapper.Map<List<MobileStopViewModel>>(ApplicationStateService.MobileStops)
                .Where(x => x.DriverNumber == driver.DriverNumber && (string.IsNullOrEmpty(driver.ManifestNumber) || x.Manifest == driver.ManifestNumber))
                .OrderBy(x => x.Stop);
            var rows = new ObservableCollection<MobileStopViewModel>();
            foreach (var group in stops.GroupBy(x => x.IsPickup == true ? x.PickupStopName : x.stop_event_id.ToString()))
            {
                var row = group.First();
                PickupStopsListViewModel.PresentStop(row);
                if (row.IsPickup == true)
                {
                    row.TotalPickupStops = group.Count();
                    row.TotalPickupPcs = group.Sum(x => x.ReqPuPcs ?? 0);
                    row.TotalPickupPallets = group.Sum(x => x.ReqPuPallets ?? 0);
                    row.PcsDetails = $"Pickups: {row.TotalPickupStops} | Tot Pcs: {row.TotalPickupPcs} | Tot Pallets: {row.TotalPickupPallets}";
                }
                rows.Add(row);
            }
            StopsList = rows;
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }
    #endregion
    #region === Commands ===
    public ICommand ToggleSideDrawerCommand => new DelegateCommand(HandleToggleSideDrawerClick);
    public void HandleToggleSideDrawerClick()
    {
        DrawerStatus = !DrawerStatus;
    }

    public ICommand ShowStopDetailsCommand => new DelegateCommand<MobileStopViewModel>(HandleShowStopDetailsClick);
    /// <summary>
    /// A pickup row opens the list of its pickups, a delivery the stop's details.
    /// </summary>
    public async void HandleShowStopDetailsClick(MobileStopViewModel stop)
    {
        var parameters = new NavigationParameters { { "stop", stop } };
        await NavigationService.NavigateAsync(stop.IsPickup == true ? PageUris.PickupStopsListPageUri : PageUris.StopDetailPageUri, parameters);
    }

    public ICommand OpenMessagesUICommand => new DelegateCommand(HandleOpenMessagesUIClick);
    public async void HandleOpenMessagesUIClick()
    {
        DrawerStatus = false;
        await NavigationService.NavigateAsync(PageUris.DriverMessagesPagePageUri);
    }

    public ICommand UpdateCacheCommand => new DelegateCommand(HandleUpdateCacheClick);
    public async void HandleUpdateCacheClick()
    {
        DrawerStatus = false;
        await NavigationService.NavigateAsync(PageUris.UpdateCachePageUri);
    }

    public ICommand SettingsCommand => new DelegateCommand(HandleSettingsClick);
    public async void HandleSettingsClick()
    {
        DrawerStatus = false;
        await NavigationService.NavigateAsync(PageUris.DiagnosticsPagePageUri);
    }

    public ICommand LogOutCommand => new DelegateCommand(HandleLogOutButtonClick);
    /// <summary>
    /// After the driver confirms, a driver who is not an admin gets a sign-out activity log
    /// (type 2), then the login page replaces the whole stack.
    /// </summary>
    public async void HandleLogOutButtonClick()
    {
        DrawerStatus = false;
        if (!await PageDialogService.DisplayAlertAsync("", "You are about to logout now. Are you sure?", "Yes", "No"))
        {
            return;
        }
        IsBusy = true;
        if (ApplicationStateService.SignedInDriverDetail.IsAdmin != true)
        {
            await InsertDriverActivityLog();
        }
        await NavigationService.NavigateAsync("/" + PageUris.LoginInPageUri);
        IsBusy = false;
    }

    /// <summary>
    /// A failed log is reported and does not stop the logout.
    /// </summary>
    private async Task InsertDriverActivityLog()
    {
        try
        {
            var log = new DriverActivityLog();
            var location = await GeoLocationService.GetLocationAsync();
            if (location != null)
            {
                log.GeoLat = (decimal)location.Latitude;
                log.GeoLong = (decimal)location.Longitude;
            }
            log.IsActive = true;
            log.LoginDatetime = ApplicationStateService.GetCurrentDateTime(true);
            log.DriverNumber = ApplicationStateService.SignedInDriverDetail.DriverNumber;
            log.DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id;
            log.DriverManifestId = ApplicationStateService.SignedInDriverDetail.ManifestId;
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
}
