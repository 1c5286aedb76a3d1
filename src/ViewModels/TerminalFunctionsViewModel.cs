/*
 * Drives the terminal functions page for a signed-in driver. On each arrival it refreshes the
 * offline flag, loads freight issue statuses with a leading "All" choice, and reloads the issue
 * list for the selected status. Choosing a status through UnknownFreightStatus starts a reload
 * from its setter, so several reloads can run at once, and the list fetch drops replies for a
 * status no longer chosen. ApplicationStateService holds the state shared with other pages: the
 * signed-in driver, the offline flag, the new-message flag and the scanner name. Commands toggle
 * the drawer, switch to offline mode or open the cache update page, open the settings, messages
 * and issue pages, and log out, with a logout activity log only for drivers who are not admins.
 */
using System.Collections.ObjectModel;
using System;
using Prism.Services;
using Prism.Navigation;
using Prism.Commands;
using System.Windows.Input;
using TaldeNo.Models;
using TaldeNo.Services;
using Prism.Events;
using Microsoft.AppCenter.Crashes;
using TaldeNo.Views;
using AutoMapper;
using TaldeNo.Constants;

namespace TaldeNo.ViewModels
{
    public class TerminalFunctionsViewModel : BaseViewModel
    {
        public string _title;
        public override string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }
        private string _currentSortString;
        public string CurrentSortString
        {
            get { return _currentSortString; }
            set { SetProperty(ref _currentSortString, value); }
        }

        /// <summary>
        /// Whether the side drawer is open. Arrival at the page and the settings and logout
        /// handlers close it, and the toggle command flips it.
        /// </summary>
        private bool _drawerStatus;
        public bool DrawerStatus
        {
            get => _drawerStatus;
            set => SetProperty(ref _drawerStatus, value);
        }

        public IDriverService DriverService { get; } 
        public IApplicationStateService ApplicationStateService { get; }
        public ICacheService CacheService { get; }
        public IStopService StopService { get; }
        public IEventAggregator EventAggregator { get; }
        public IConnectivityService ConnectivityService { get; }
        public IMapper Mapper { get; }
        public IPageDialogService PageDialogService { get; }
        public IDeviceInfoService DeviceInfoService { get; }
        public IGeoLocationService GeoLocationService { get; }

        /// <summary>
        /// The last location GetGeoLocation found. A lookup that returns null leaves the previous
        /// value in place.
        /// </summary>
        private Location _itemDeliveryGeoLocation;
        public Location ItemDeliveryGeoLocation
        {
            get => _itemDeliveryGeoLocation;
            set => SetProperty(ref _itemDeliveryGeoLocation, value);
        }

        public IDriverMessagesService DriverMessagesService { get; }

        /// <summary>
        /// Each reload that is not dropped replaces this with a fresh collection and then fills it
        /// on the main thread, so a binding sees the new empty instance first and its items arrive
        /// afterwards.
        /// </summary>
        private ObservableCollection<UnknownFreightIssue> _unknownFreightIssueList = new ObservableCollection<UnknownFreightIssue>();
        public ObservableCollection<UnknownFreightIssue> UnknownFreightIssueList
        {
            get => _unknownFreightIssueList;
            set => SetProperty(ref _unknownFreightIssueList, value);
        }

        /// <summary>
        /// OnNavigatedTo fills this with an "All" entry (StatusCode -1) first, followed by the
        /// statuses from DriverMessagesService.
        /// </summary>
        private ObservableCollection<UnknownFreightStatusLookup> _unknownFreightStatusList = new ObservableCollection<UnknownFreightStatusLookup>();
        public ObservableCollection<UnknownFreightStatusLookup> UnknownFreightStatusList
        {
            get => _unknownFreightStatusList;
            set => SetProperty(ref _unknownFreightStatusList, value);
        }

        private UnknownFreightStatusLookup _unknownFreightStatus = new UnknownFreightStatusLookup();
        public UnknownFreightStatusLookup UnknownFreightStatus
        {
            get => _unknownFreightStatus;
            set
            {
                SetProperty(ref _unknownFreightStatus, value);
                // Every assignment, including the two made by OnNavigatedTo, starts a list reload
                // that is not awaited; GetUnknownFreightIssueList tracks its own errors.
                GetUnknownFreightIssueList();
            }
        }

        public TerminalFunctionsViewModel(INavigationService navigationService, IApplicationStateService applicationStateService, ICacheService cacheService,
             IStopService stopService, IEventAggregator eventAggregator, IConnectivityService connectivityService, IMapper mapper, IPageDialogService pageDialogService,
             IDeviceInfoService deviceInfoService, IGeoLocationService geoLocationService, IDriverService driverService,
             IDriverMessagesService driverMessagesService)
            : base(navigationService)
        {
            ApplicationStateService = applicationStateService;
            CacheService = cacheService;
            StopService = stopService;
            EventAggregator = eventAggregator;
            ConnectivityService = connectivityService;
            Mapper = mapper;
            PageDialogService = pageDialogService;
            DeviceInfoService = deviceInfoService;
            DriverService = driverService;
            GeoLocationService = geoLocationService;
            DriverMessagesService = driverMessagesService;
            // Header values are read once, at construction. With no signed-in driver, the name is
            // a single space, the number is empty and the manifest text is "Manifest : Pending"; a
            // driver with no manifest number also gets "Pending".
            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
            DriverInfo = ApplicationStateService.SignedInDriverDetail?.FirstName + " " + ApplicationStateService.SignedInDriverDetail?.LastName;
            DriverNumber = ApplicationStateService.SignedInDriverDetail?.DriverNumber ?? "";
            DriverManifestInfo = "Manifest : " + (ApplicationStateService.SignedInDriverDetail?.ManifestNumber ?? "Pending");
            // The scanner name is read from secure storage only when the state holds none, and a
            // stored empty value leaves it unset. .Result blocks the constructor until the read
            // completes.
            if (string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
            {

                //Load save scanner name
                string scannerName = SecureStorage.GetAsync(nameof(ApplicationConstants.ScannerName)).Result;
                if (!string.IsNullOrEmpty(scannerName))
                {
                    ApplicationStateService.ScannerName = scannerName;
                }
            }

            // Not awaited, so construction finishes first and ItemDeliveryGeoLocation is filled
            // whenever the lookup returns.
            GetGeoLocation();
        }

        /// <summary>
        /// Asks GeoLocationService for the current position and stores it when one is found. Both
        /// callers ignore the returned task, so the result only reaches them through
        /// ItemDeliveryGeoLocation.
        /// </summary>
        private async Task<Location> GetGeoLocation()
        {
            Microsoft.Maui.Devices.Sensors.Location location = await GeoLocationService.GetLocationAsync();
            if (location != null)
            {
                ItemDeliveryGeoLocation = location;

            }
            return location;
        }

        /// <summary>
        /// Runs on each arrival at the page. Because it is async void, exceptions go to the catch,
        /// which tracks them and clears IsBusy.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {

                DrawerStatus = false;
                IsBusy = true;
                await Task.Delay(1000);
                GetGeoLocation();//Fetch Current Location
                ApplicationStateService.UnsubscribeEvents();
                IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;

                // A stored false is cleared to null only when the connectivity check passes. A
                // stored true is kept, so an offline mode chosen through the status command
                // survives navigation.
                if (ApplicationStateService.IsWorkInOffline.HasValue && !ApplicationStateService.IsWorkInOffline.Value && ConnectivityService.CheckConnectivity())
                {
                    ApplicationStateService.IsWorkInOffline = null;
                }

                // IsConnectionAvailable is true whenever the flag holds any value, true or false,
                // and the text then reads "Offline". Only null gives "ONLINE".
                IsConnectionAvailable = ApplicationStateService.IsWorkInOffline.HasValue;
                ConnectivityStatusText = IsConnectionAvailable ? "Offline" : "ONLINE";

                // The reset selection and the later pick both go through the UnknownFreightStatus
                // setter, each starting a reload before the awaited one below. The selection check
                // in GetUnknownFreightIssueList keeps only replies for the final selection.
                UnknownFreightStatusList = new ObservableCollection<UnknownFreightStatusLookup>();
                UnknownFreightStatus = new UnknownFreightStatusLookup();
                List<UnknownFreightStatusLookup> unknownFreightStatusList = await DriverMessagesService.GetUnknownFreightIssueStatus();
                // The "All" entry is added even when the service returns null or nothing.
                UnknownFreightStatusList.Add(new UnknownFreightStatusLookup { StatusCode = -1, StatusDescription = "All" });
                if (unknownFreightStatusList != null && unknownFreightStatusList.Count() > 0)
                {

                    foreach (var item in unknownFreightStatusList)
                    {
                        UnknownFreightStatusList.Add(item);
                    }

                    // The first fetched status is selected, not "All". A null or empty reply keeps
                    // the blank lookup assigned above.
                    UnknownFreightStatus = unknownFreightStatusList.FirstOrDefault();

                }

                // This reload is awaited, so IsBusy is cleared below only after a fetch for the
                // final selection has finished.
                await GetUnknownFreightIssueList();

                IsBusy = false;

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                IsBusy = false;
            }
        }

        private async Task GetUnknownFreightIssueList()
        {
            try
            {
                IsBusy = true;

                UnknownFreightStatusLookup status = UnknownFreightStatus;
                // A null status sends code 0, and "All" sends -1. If SignedInDriverDetail is null
                // the call throws, and the catch handles it.
                List<UnknownFreightIssue> unknownFreightIssues = await DriverMessagesService.GetUnknownFreightIssueList(ApplicationStateService.SignedInDriverDetail.Id, status == null ? 0 : status.StatusCode);
                // Reloads overlap and their replies may come back in any order. A reply for a
                // status that is no longer chosen is dropped; the reload for the chosen one fills
                // the list.
                if (status != UnknownFreightStatus)
                {
                    // Returns before either IsBusy reset, leaving the busy flag to the reload for
                    // the chosen status.
                    return;
                }
                UnknownFreightIssueList = new ObservableCollection<UnknownFreightIssue>();
                if (unknownFreightIssues != null && unknownFreightIssues.Count > 0)
                {

                    // The items are queued to the main thread without waiting, so IsBusy can be
                    // cleared before they appear.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        foreach (UnknownFreightIssue unknownFreightIssue in unknownFreightIssues)
                        {
                            UnknownFreightIssueList.Add(unknownFreightIssue);
                        }

                    });

                }

                IsBusy = false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            // Also reached after a caught error, so a failed fetch does not leave the page busy.
            IsBusy = false;
        }
        /// <summary>
        /// Each read of a command property builds a new DelegateCommand.
        /// </summary>
        public ICommand ToggleSideDrawerCommand => new DelegateCommand(HandleToggleSideDrawerClick);
        public void HandleToggleSideDrawerClick()
        {
            DrawerStatus = !DrawerStatus;
        }
        public ICommand ClickOnlineStatusCommand => new DelegateCommand(HandleClickOnlineStatusClick);
        /// <summary>
        /// When the text reads "ONLINE", this switches to offline mode at once by setting the flag
        /// to true. Otherwise it opens the cache update page and does not clear IsBusy itself.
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

        public ICommand SettingsCommand => new DelegateCommand(HandleSettingsClick);
        public async void HandleSettingsClick()
        {
            try
            {
                DrawerStatus = false;
                IsBusy = true;

                await Task.Delay(1000);
                // Not awaited, so IsBusy is cleared as soon as navigation starts; the one-second
                // delay above holds it true for that second first.
                NavigationService.NavigateAsync(PageUris.DiagnosticsPagePageUri);
                IsBusy = false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);

            }

        }

        public ICommand OpenMessagesUICommand => new DelegateCommand(HandleOpenMessagesUIClick);
        public async void HandleOpenMessagesUIClick()
        {
            IsBusy = true;
            await NavigationService.NavigateAsync(PageUris.DriverMessagesPagePageUri);
            IsBusy = false;
        }

        public ICommand LogOutCommand => new DelegateCommand(HandleLogOutButtonClick);

        public async void HandleLogOutButtonClick()
        {
            DrawerStatus = false;

            // Drivers whose IsAdmin is null or false get a one-second wait and a logout activity
            // log; admins only confirm and navigate.
            if (ApplicationStateService.SignedInDriverDetail.IsAdmin == null || ApplicationStateService.SignedInDriverDetail.IsAdmin == false)
            {
                if (await PageDialogService.DisplayAlertAsync("", "You are about to logout now. Are you sure?", "Yes", "No") == true)
                {

                    IsBusy = true;
                    await Task.Delay(1000);
                    // InsertDriverActivityLog is async void and not awaited, so navigation goes
                    // ahead while the location lookup and the insert are still running.
                    InsertDriverActivityLog();
                    // The leading slash makes the navigation absolute, replacing the page stack
                    // with the login page.
                    await NavigationService.NavigateAsync($"/{PageUris.LoginInPageUri}");
                }
                IsBusy = false;
            }
            else
            {

                IsBusy = false;
                if (await PageDialogService.DisplayAlertAsync("", "You are about to logout now. Are you sure?", "Yes", "No") == true)
                {
                    IsBusy = true;
                    await NavigationService.NavigateAsync($"/{PageUris.LoginInPageUri}");


                }
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds a logout activity record and sends it to DriverService. Failures, including a
        /// null signed-in driver, are tracked and not rethrown.
        /// </summary>
        public async void InsertDriverActivityLog()
        {
            try
            {

                DriverActivityLog driverActivityLog = new DriverActivityLog();
                // The driver logging out, read before the wait, which a new sign-in may outlast.
                DriverDetail signedInDriver = ApplicationStateService.SignedInDriverDetail;

                // This waits, off the UI thread, until the location lookup finishes, so the
                // coordinates are known before the log is filled.
                Microsoft.Maui.Devices.Sensors.Location location = await Task.Run(async () =>
                    await GeoLocationService.GetLocationAsync());

                if (location != null)
                {
                    // Latitude and longitude are cast from double to decimal. With no location,
                    // both fields keep their defaults.
                    driverActivityLog.GeoLat = (decimal)location.Latitude;
                    driverActivityLog.GeoLong = (decimal)location.Longitude;
                }

                driverActivityLog.DriverDetailId = signedInDriver.Id;
                driverActivityLog.DriverManifestId = signedInDriver.ManifestId;
                driverActivityLog.IsActive = true;
                // LoginDatetime holds the time of this logout, and ActivityType marks the record
                // as a logout.
                driverActivityLog.LoginDatetime = ApplicationStateService.GetCurrentDateTime(true);
                driverActivityLog.DriverNumber = signedInDriver.DriverNumber;
                driverActivityLog.PhoneNumber = DeviceInfoService.GetUniqueNumber();
                driverActivityLog.ActivityType = (int)Utils.ActivityType.Logout;
                driverActivityLog.RecordNote = "";
                driverActivityLog.AppVersion = AppInfo.Current.VersionString;
                driverActivityLog.OsVersion = DeviceInfo.Current.VersionString;
                driverActivityLog.PhoneManf = DeviceInfo.Current.Manufacturer;
                driverActivityLog.PhoneModel = DeviceInfo.Current.Model;
                driverActivityLog.PhoneName = DeviceInfo.Current.Name;

                await DriverService.InsertDriverActivityLog(driverActivityLog);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

        }

  

        public ICommand StartNewIssueCommand => new DelegateCommand(HandleStartNewIssueClick);
        /// <summary>
        /// Opens the issue page without parameters to start a new issue. ViewIssueDetails opens the
        /// same page with a chosen issue.
        /// </summary>
        public async void HandleStartNewIssueClick()
        {
            IsBusy = true;
            await NavigationService.NavigateAsync(PageUris.FreightPaperworkIssuePageUrl);
            IsBusy = false;
        }
        public ICommand ViewIssueDetailsCommand => new DelegateCommand<UnknownFreightIssue>(HandleViewIssueDetailsClick);
        public async void HandleViewIssueDetailsClick(UnknownFreightIssue unknownFreightIssue )
        {
            IsBusy = true;
            // The selected issue is passed under the key "FreightIssue" for the target page to
            // read.
            NavigationParameters navigationParameters = new NavigationParameters { { "FreightIssue", unknownFreightIssue} };
            await NavigationService.NavigateAsync(PageUris.FreightPaperworkIssuePageUrl,navigationParameters);
            IsBusy = false;
        }
    }
}
