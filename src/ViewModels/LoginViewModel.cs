/*
 * Runs the login screen: it validates the entered driver number and password, checks device
 * permissions and app updates, then signs the user in online through IDriverService or offline
 * against credentials saved in SecureStorage by an earlier online login. A successful online login
 * branches three ways: an admin account opens a second-credential popup handled by
 * LoginIssueDriverCommand, a terminal account logs activity and goes to the terminal page, and any
 * other driver gets duplicate-session checks, manifest loading, an activity log and manifest
 * selection. Session state is handed over through ApplicationStateService (manifests, selected
 * manifest, signed-in driver, GPS and polling). Two sets of SecureStorage keys are used: the
 * "DefaultDriver…ForThisDevice" pair backs the remember-me option, and the "…ForLogin" keys plus
 * "DriverId" back offline login. Induction drivers are stopped at a popup whose commands finish
 * the navigation.
 */
using Prism.Navigation;
using Microsoft.Maui.Devices;
using System.Windows.Input;
using Prism.Commands;
using TaldeNo.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using TaldeNo.Helpers;
using Prism.Services;
using AndroidX.Core.App;
using Android.Content;
using Prism.Events;
using TaldeNo.Models;
using Android;
using Telerik.Maui.Controls.RichTextEditor;
namespace TaldeNo.ViewModels
{
    /// <summary>
    /// Bound view model for the login page; the Is…Popup flags drive which popup the page shows,
    /// and IsBusy (from the base class) is raised while long steps run.
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        private string _driverNumber = "";
        public string DriverNumber
        {
            get => _driverNumber;
            set => SetProperty(ref _driverNumber, value);
        }
        private string _driverIssueNumber = "";
        public string DriverIssueNumber
        {
            get => _driverIssueNumber;
            set => SetProperty(ref _driverIssueNumber, value);
        }
        /// <summary>
        /// Remember-me flag: when true, a login attempt that gets far enough writes the entered
        /// credentials under the "DefaultDriver…ForThisDevice" keys; when false, those keys are
        /// overwritten with empty strings.
        /// </summary>
        private bool _isRemeberUserDetails;
        public bool IsRemeberUserDetails
        {
            get => _isRemeberUserDetails;
            set => SetProperty(ref _isRemeberUserDetails, value);
        }

        private string _password = "";
        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }
        private string _issueDriverPassword = "";
        public string IssueDriverPassword
        {
            get => _issueDriverPassword;
            set => SetProperty(ref _issueDriverPassword, value);
        }
        /// <summary>
        /// Fixed text built once in the constructor around the running app version; the per-version
        /// notes themselves are loaded into AppVersionNotes by HandleWhatsNewClick.
        /// </summary>
        private string _versionNotes;
        public string VersionNotes
        {
            get => _versionNotes;
            set => SetProperty(ref _versionNotes, value);
        }
        private string _version;
        public string Version
        {
            get => _version;
            set => SetProperty(ref _version, value);
        }
        public IDriverService DriverService { get; }
        public IStopService StopService { get; }
        public IConnectivityService ConnectivityService { get; }
        public IApplicationStateService ApplicationStateService { get; }
        public IGeoLocationService GeoLocationService { get; }
        public IPageDialogService PageDialogService { get; }
        public IDeviceInfoService DeviceInfoService { get; }
        public ICacheService CacheService { get;}
        public IEventAggregator EventAggregator { get; }
        public IDriverMessagesService DriverMessagesService { get; }
        /// <summary>
        /// Stores the injected services for the command handlers and sets Version and VersionNotes
        /// from AppInfo.VersionString, so both show the installed app version before any
        /// navigation.
        /// </summary>
        public LoginViewModel(INavigationService navigationService, IDriverService driverService, IStopService stopService, IConnectivityService connectivityService, IApplicationStateService applicationStateService, IGeoLocationService geoLocationService,
            IPageDialogService pageDialogService, IDeviceInfoService deviceInfoService, ICacheService cacheService, IEventAggregator eventAggregator, IDriverMessagesService driverMessagesService)  : base(navigationService)
        {
            ApplicationStateService = applicationStateService;
            DriverService = driverService;
            StopService = stopService;
            ConnectivityService = connectivityService;
            GeoLocationService = geoLocationService;
            PageDialogService = pageDialogService;
            Version = AppInfo.VersionString;
            DeviceInfoService = deviceInfoService;
            CacheService = cacheService;
            EventAggregator = eventAggregator;
            DriverMessagesService = driverMessagesService;
            VersionNotes = "Below notes are for all current versions.  You are using version " + AppInfo.VersionString + ", please ensure you are reviewing the notes related to this version";
        }
        /// <summary>
        /// Runs each time the page is shown: clears the entry fields, refills them from the
        /// remember-me keys, and shuts down session activity left over from a previous login.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            
            // Cleared first so that if either remembered value is missing or empty, the matching
            // field stays blank rather than keeping text from an earlier visit.
            DriverNumber = "";
            Password = "";

            // Returning to this page also stops any event subscriptions, polling and GPS updates
            // that a previous session started through StartPolling or StartGPSUpdate.
            ApplicationStateService.UnsubscribeEvents();
            // Only a non-null, non-empty value is copied into DriverNumber; an empty string is how
            // the login paths clear the remembered value when remember-me is off.
            var driverNumberFromSecureStorage = await SecureStorage.GetAsync("DefaultDriverNumberForThisDevice");
            if (driverNumberFromSecureStorage != null && driverNumberFromSecureStorage != "")
            {
                await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", driverNumberFromSecureStorage);
                DriverNumber = driverNumberFromSecureStorage;
            }
            var driverPasswordFromSecureStorage = await SecureStorage.GetAsync("DefaultDriverPasswordForThisDevice");
            if (driverPasswordFromSecureStorage != null && driverPasswordFromSecureStorage != "")
            {
                await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", driverPasswordFromSecureStorage);
                Password = driverPasswordFromSecureStorage;
            }
            // The checkbox is ticked only when both remembered values came back non-empty; if only
            // one did, IsRemeberUserDetails keeps whatever value it already had.
            if (!string.IsNullOrEmpty(DriverNumber) && !string.IsNullOrEmpty(Password))
            {
                IsRemeberUserDetails = true;
            }
            ApplicationStateService.GetConfigSettings();
            ApplicationStateService.StopPolling();
            ApplicationStateService.StopGPSUpdate();
        }
        
        /// <summary>
        /// Asks AndroidX whether the app may post notifications, using the activity currently in
        /// the foreground; it needs an Android activity, so it only works on that platform.
        /// </summary>
        public static bool AreDeviceNotificationsEnabled()
        {
             return NotificationManagerCompat.From(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity).AreNotificationsEnabled();
        }
        /// <summary>
        /// A new DelegateCommand is built on each get; all of them call the same handler.
        /// </summary>
        public ICommand LoginCommand => new DelegateCommand(HandleLogin);
        /// <summary>
        /// Login flow, in order: field validation, runtime permissions, a notification prompt, APK
        /// install permission, the app version check, then online or offline sign-in. Every early
        /// exit returns before any network sign-in, and any exception is sent to AppCenter Crashes
        /// and clears IsBusy without showing a message.
        /// </summary>
        private async void HandleLogin()
        {
            try
            {
                
                // IsValid shows its own alert, so returning here is enough to stop.
                if (!IsValid())
                    return;
                // Location, storage and camera must end up allowed; the alert asks the user to
                // enable them, and the user has to tap login again.
                if (!await CheckPermissionAccess())
                {
                    await PageDialogService.DisplayAlertAsync("Alert", "In order to continue using the application you must enable camera, storage and location", "Okay");
                    return;
                }
                // Unlike the checks around it, this one does not return: the user may open the
                // system settings or cancel, and the login continues in both cases.
                if (!AreDeviceNotificationsEnabled())
                {
                    var openSettings = await PageDialogService.DisplayAlertAsync("Alert", "Notifications services are not enabled on this device. Please enable notifications services before logging in", "Okay", "Cancel");
                    if (openSettings)
                    {
                        AppInfo.ShowSettingsUI();
                    }
                }
                // Without permission to install packages, the updater cannot apply an update; the
                // alert is shown, the permission is requested, and the user has to start the login
                // again.
                ApkUpdater apkUpdater = new ApkUpdater();
                if(!apkUpdater.CheckInstallApkPermissions())
                {
                    await PageDialogService.DisplayAlertAsync("Alert", "Package install service are not enabled on this device. Please enable package install service before logging in", "Okay");
                    apkUpdater.RequestInstallApkPermissions();
                    return;
                }
                // IsBusy is raised only here, after all prompts that wait for the user, and every
                // path from here on clears it or hands off to navigation.
                IsBusy = true;
                // A positive result means a newer version exists; 2 gets the mandatory-update
                // message and always starts the update, while other positive values let the user
                // choose. A result of 0 or less skips straight to sign-in.
                var updateState = await apkUpdater.CheckVersionForUpdate();
                if (updateState > 0)
                {
                    string latestVersion = await apkUpdater.GetLatestVersion();
                    // Remembered credentials are saved before the update starts so they can be
                    // filled in on the next launch; login does not continue after an update is
                    // started.
                    if ( updateState == 2)
                    {
                        if (IsRemeberUserDetails)
                        {
                            await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", DriverNumber);
                            await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", Password);
                        }
                        await PageDialogService.DisplayAlertAsync("Alert", $"You are using version {AppInfo.VersionString} -- there is a newer version {latestVersion} available. This is mandatory version. You need to update this version", "Okay");
                        await apkUpdater.CheckAndUpdateAsync();
                        IsBusy = false;
                        return;
                    }
                    // Choosing "Close" on this optional update falls through to the normal sign-in
                    // below.
                    var isUpdate = await PageDialogService.DisplayAlertAsync("Alert", $"You are using version {AppInfo.VersionString} -- there is a newer version {latestVersion} available. Please update to this version as soon as possible. If you want to update now, please select 'Update Now' option", "Update Now", "Close");
                    if(isUpdate)
                    {
                        if (IsRemeberUserDetails)
                        {
                            await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", DriverNumber);
                            await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", Password);
                        }
                        await apkUpdater.CheckAndUpdateAsync();
                        IsBusy = false;
                        return;
                    }
                }
                // Online sign-in goes through the server; offline sign-in in the else branch can
                // only succeed for credentials saved by an earlier online driver login on this
                // device.
                if (ConnectivityService.IsOnline)
                {
                    // A null result means the credentials were rejected; the false argument is
                    // what separates this call from the one in HandleLoginIssueDriverClick, which
                    // passes true.
                    var driverDetail = await DriverService.Authenticate(DriverNumber, Password, false);
                    if (driverDetail != null)
                    {
                        // Admin accounts stop here: remember-me is applied, the second-credential
                        // fields are cleared and the admin popup opens, where
                        // LoginIssueDriverCommand takes over.
                        if (driverDetail.IsAdmin != null && driverDetail.IsAdmin == true)
                        {
                            if (IsRemeberUserDetails)
                            {
                                await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", DriverNumber);
                                await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", Password);
                            }
                            else
                            {
                                await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", "");
                                await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", "");
                            }
                            IsBusy = false;
                            DriverIssueNumber = IssueDriverPassword = string.Empty;
                            IsAdminUserPopup = true;
                            return;
                        }
                        else if (driverDetail.IsTerminalLogin != null && driverDetail.IsTerminalLogin == true)
                        {
                            if (IsRemeberUserDetails)
                            {
                                await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", DriverNumber);
                                await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", Password);
                            }
                            else
                            {
                                await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", "");
                                await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", "");
                            }
                            // Terminal accounts skip manifest loading and the duplicate-session
                            // check and get only a login activity record before going to the
                            // terminal functions page.
                            var phoneNumber = DeviceInfoService.GetUniqueNumber();
                            var terminalActivityLog = new DriverActivityLog();
                            var location = await GeoLocationService.GetLocationAsync();
                            if (location != null)
                            {
                                terminalActivityLog.GeoLat = (decimal)location.Latitude;
                                terminalActivityLog.GeoLong = (decimal)location.Longitude;
                            }
                            terminalActivityLog.IsActive = true;
                            terminalActivityLog.LoginDatetime = ApplicationStateService.GetCurrentDateTime(true);
                            terminalActivityLog.DriverNumber = DriverNumber;
                            terminalActivityLog.PhoneNumber = phoneNumber;
                            terminalActivityLog.ActivityType = (int)Utils.ActivityType.Login;
                            terminalActivityLog.RecordNote = "";
                            terminalActivityLog.AppVersion = AppInfo.VersionString;
                            terminalActivityLog.OsVersion = DeviceInfo.VersionString;
                            terminalActivityLog.PhoneManf = DeviceInfo.Manufacturer;
                            terminalActivityLog.PhoneModel = DeviceInfo.Model;
                            terminalActivityLog.PhoneName = DeviceInfo.Name;
                            // Reads the id from ApplicationStateService.SignedInDriverDetail, so
                            // that has to be set by the time the terminal branch runs; if it is
                            // not, the exception ends up in the outer catch.
                            terminalActivityLog.DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id;
                            await DriverService.InsertDriverActivityLog(terminalActivityLog);
                            IsBusy = false;
                            // Started without awaiting so navigation to the terminal page is not
                            // held back by these two loads.
                            _ = Task.Run(() =>
                            {
                                DriverMessagesService.GetUnknownFreightIssueStatus();
                                 StopService.GetTerminals(ApplicationStateService.SignedInDriverDetail.Id);
                            });
                            await NavigationService.NavigateAsync(PageUris.TerminalFunctionsPageUrl);
                            return;
                        }
                        // Duplicate-session check: the latest activity record for this driver
                        // number counts as another live session only if it is active and carries a
                        // phone number different from this device's unique number. A record with a
                        // null phone number, or the same number, does not count.
                        var driverActivityLog = await DriverService.GetDriverActivityLog(DriverNumber);
                        var newPhoneNumber = DeviceInfoService.GetUniqueNumber();
                        bool isAlreadyLoggedIn = false;
                        if (driverActivityLog != null)
                        {
                            if (driverActivityLog.IsActive != null && driverActivityLog.IsActive == true)
                            {
                                // ShowAlert does not wait for the dialog to close, so the login
                                // keeps going while the warning is on screen; the earlier session
                                // is closed later, through the logout record sent just before the
                                // new login record.
                                if (driverActivityLog.PhoneNumber != null && driverActivityLog.PhoneNumber != newPhoneNumber)
                                {
                                    isAlreadyLoggedIn = true;
                                    ShowAlert("Another user is logged in onto a different device with same credentials");
                                }
                            }
                        }
                        // If CacheService reports offline-collected data to send, the upload runs
                        // in the background; exception codes are also refreshed in the background
                        // on every online driver login.
                        var isOfflineDataUpdated = CacheService.UpdateDataFromPhoneToServer(ApplicationStateService);
                        if (isOfflineDataUpdated)
                        {
                            _ = Task.Run(async () =>
                            {
                                return ApplicationStateService.UpdateCacheDataToServer();
                            });
                        }
                        _ = Task.Run(async () =>
                        {
                            await StopService.GetExceptionCodes();
                        });
                        // These keys are what the offline branch compares against on a later
                        // login, so they are written only on this successful online driver path
                        // and not for admin or terminal accounts.
                        await SecureStorage.SetAsync("DriverNumberForLogin", DriverNumber ?? "");
                        await SecureStorage.SetAsync("DriverPasswordForLogin", Password ?? "");
                        await SecureStorage.SetAsync("DriverFNameForLogin", driverDetail.FirstName ?? "");
                        await SecureStorage.SetAsync("DriverLNameForLogin", driverDetail.LastName ?? "");
                        await SecureStorage.SetAsync("DriverId", $"{driverDetail.Id}");
                        
                        // With zero or one manifest, no list is kept in app state, and a single
                        // manifest's id and number are stored directly on the saved driver detail.
                        // With two or more, the full list goes into app state and
                        // SelectedDriverManifest is left null, so the selection page has to pick
                        // one.
                        var driverManifests = await DriverService.GetDriverManifests(driverDetail.Id);
                        if (driverManifests == null || driverManifests.Count <= 1)
                        {
                            ApplicationStateService.DriverManifests = new List<DriverManifestDetail>();
                            ApplicationStateService.SelectedDriverManifest = null;

                            // Example: a single manifest whose Id is 57 gives ManifestId 57 and
                            // that manifest's ManifestNumber; an empty or null list leaves both
                            // fields null.
                            await DriverService.SaveDriverDetail(new DriverDetail()
                            {
                                DriverNumber = DriverNumber,
                                Password = Password,
                                FirstName = driverDetail.FirstName,
                                LastName = driverDetail.LastName,
                                Id = Convert.ToInt32(driverDetail.Id),
                                ManifestId = driverManifests?.Count > 0 ? driverManifests?.FirstOrDefault()?.Id : null,
                                ManifestNumber = driverManifests != null && driverManifests.Count > 0 ? driverManifests?.FirstOrDefault().ManifestNumber : null
                            });
                        }
                        else
                        {
                            ApplicationStateService.DriverManifests = driverManifests;
                            ApplicationStateService.SelectedDriverManifest = null;
                            await DriverService.SaveDriverDetail(new DriverDetail()
                            {
                                DriverNumber = DriverNumber,
                                Password = Password,
                                FirstName = driverDetail.FirstName,
                                LastName = driverDetail.LastName,
                                Id = Convert.ToInt32(driverDetail.Id)
                            });
                        }
                        // The new login record takes latitude and longitude only when a location
                        // was returned, and it is stamped with this device's unique number, which
                        // later logins compare against in the duplicate-session check.
                        var activityLog = new DriverActivityLog();
                        var currentLocation = await GeoLocationService.GetLocationAsync();
                        if (currentLocation != null)
                        {
                            activityLog.GeoLat = (decimal)currentLocation.Latitude;
                            activityLog.GeoLong = (decimal)currentLocation.Longitude;
                        }
                        activityLog.IsActive = true;
                        activityLog.LoginDatetime = ApplicationStateService.GetCurrentDateTime(true);
                        activityLog.DriverNumber = DriverNumber;
                        activityLog.PhoneNumber = newPhoneNumber;
                        activityLog.ActivityType = (int)Utils.ActivityType.Login;
                        activityLog.RecordNote = "";
                        activityLog.AppVersion = AppInfo.VersionString;
                        activityLog.OsVersion = DeviceInfo.VersionString;
                        activityLog.PhoneManf = DeviceInfo.Manufacturer;
                        activityLog.PhoneModel = DeviceInfo.Model;
                        activityLog.PhoneName = DeviceInfo.Name;
                        activityLog.DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id;
                        // The logout record for the other device's session is sent before the new
                        // login record is inserted.
                        if (isAlreadyLoggedIn)
                        {
                            var driverLogoutActivityLog = new DriverActivityLog
                            {
                                DriverNumber = DriverNumber,
                                IsActive = false,
                                ActivityType = (int)Utils.ActivityType.Logout,
                                 AppVersion = AppInfo.VersionString,
                                                OsVersion = DeviceInfo.VersionString,
                                                PhoneManf = DeviceInfo.Manufacturer,
                                                PhoneModel = DeviceInfo.Model,
                                                PhoneName = DeviceInfo.Name,
                                                DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id
                            };
                            await DriverService.UpdateDriverActivityLog(driverLogoutActivityLog);
                        }
                        await DriverService.InsertDriverActivityLog(activityLog);
                        // Remember-me is applied only after the activity log is written; an
                        // exception earlier in this path leaves the remembered values as they
                        // were.
                        if (IsRemeberUserDetails)
                        {
                            await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", DriverNumber);
                            await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", Password);
                        }
                        else
                        {
                            await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", "");
                            await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", "");
                        }
                        // Induction drivers get a popup instead of navigation; GPS is not started
                        // until they pick a destination through StopsPageCommand or
                        // ReceiveScanCommand.
                        if (driverDetail.InductionDriver != null && driverDetail.InductionDriver == true)
                        {
                            IsBusy = false;
                            IsInductionDriverPopup = true;
                        }
                        else
                        {
                            ApplicationStateService.StartGPSUpdate();
                            await NavigationService.NavigateAsync(PageUris.DriverManifestSelectionPageUri);
                            IsBusy = false;
                        }
                        return;
                    }
                    else
                    {
                        // Reached when Authenticate returns null.
                        IsBusy = false;
                        ShowAlert("Driver number or password is incorrect");
                        return;
                    }

                }
                else
                {
                    // Offline sign-in succeeds only when both saved values are non-empty and
                    // exactly match the entered text, so a device that never completed an online
                    // driver login cannot sign in offline.
                    var loginDriverNumber = await SecureStorage.GetAsync("DriverNumberForLogin");
                    var loginDriverPassword = await SecureStorage.GetAsync("DriverPasswordForLogin");
                    if (loginDriverNumber != null && loginDriverNumber != "" && loginDriverNumber == DriverNumber
                        && loginDriverPassword != null && loginDriverPassword != "" && loginDriverPassword == Password)
                    {
                        IsBusy = false;
                        if (IsRemeberUserDetails)
                        {
                            await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", DriverNumber);
                            await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", Password);
                        }
                        else
                        {
                            await SecureStorage.SetAsync("DefaultDriverNumberForThisDevice", "");
                            await SecureStorage.SetAsync("DefaultDriverPasswordForThisDevice", "");
                        }
                        var driverFirstNameForLogin = await SecureStorage.GetAsync("DriverFNameForLogin");
                        var driverLastNameForLogin = await SecureStorage.GetAsync("DriverLNameForLogin");
                        var driverIdForLogin = await SecureStorage.GetAsync("DriverId");
                        // If a driver detail is already stored locally, it is saved again
                        // unchanged. Otherwise one is rebuilt from the saved name and id keys,
                        // following the same rule as online: at most one manifest goes on the
                        // detail, and more than one goes into app state.
                        var driverDetail = await DriverService.GetDriverDetail();
                        var driverManifests = await DriverService.GetDriverManifests(Convert.ToInt32(driverIdForLogin));
                        if (driverDetail == null)
                        {
                            if (driverManifests == null || driverManifests.Count <= 1)
                            {
                                ApplicationStateService.DriverManifests = new List<DriverManifestDetail>();
                                await DriverService.SaveDriverDetail(new DriverDetail()
                                {
                                    DriverNumber = loginDriverNumber,
                                    Password = loginDriverPassword,
                                    FirstName = driverFirstNameForLogin,
                                    LastName = driverLastNameForLogin,
                                    Id = Convert.ToInt32(driverIdForLogin),
                                    ManifestId = driverManifests?.Count > 0 ? driverManifests?.FirstOrDefault()?.Id : null,
                                    ManifestNumber = driverManifests != null && driverManifests.Count > 0 ? driverManifests?.FirstOrDefault().ManifestNumber : null
                                });
                            }
                            else
                            {

                                // Only in the offline branch with several manifests is a
                                // previously selected manifest restored from the cache, so
                                // manifest selection can pick up where the last session stopped.
                                if (CacheService.CacheAvailable("SelectedDriverManifest"))
                                {
                                    ApplicationStateService.SelectedDriverManifest = CacheService.GetCacheByKey<DriverManifestDetail>("SelectedDriverManifest");

                                }
                                ApplicationStateService.DriverManifests = driverManifests;
                                await DriverService.SaveDriverDetail(new DriverDetail()
                                {
                                    DriverNumber = loginDriverNumber,
                                    Password = loginDriverPassword,
                                    FirstName = driverFirstNameForLogin,
                                    LastName = driverLastNameForLogin,
                                    Id = Convert.ToInt32(driverIdForLogin)
                                });
                            }

                        }
                        else
                        {
                            await DriverService.SaveDriverDetail(driverDetail);

                        }
                        var deviceUniqueId = DeviceInfoService.GetUniqueNumber();
                        // Same background upload of offline-collected data as the online path,
                        // attempted even though the device was judged offline.
                        var isOfflineDataUpdated = CacheService.UpdateDataFromPhoneToServer(ApplicationStateService);
                        if (isOfflineDataUpdated)
                        {

                            _ = Task.Run(async () =>
                            {
                                return ApplicationStateService.UpdateCacheDataToServer();
                            });
                        }
                        // The offline notice is shown without waiting for the dialog to close, so
                        // navigation below can proceed while it is displayed.
                        ShowAlert("You seem to be offline at the moment, I am logging in using the saved login details.\u00A0 You may continue to do deliveries while offline, but they will not upload until you get a good internet connection");
    
                        // Offline there is no server response, so the induction flag is read from
                        // ApplicationStateService.SignedInDriverDetail, with a null check on the
                        // detail itself.
                        if (ApplicationStateService.SignedInDriverDetail != null && ApplicationStateService.SignedInDriverDetail.InductionDriver != null
                            && ApplicationStateService.SignedInDriverDetail.InductionDriver == true)
                        {
                            IsInductionDriverPopup = true;
                        }
                        else
                        {
                            ApplicationStateService.StartGPSUpdate();
                            await NavigationService.NavigateAsync(PageUris.DriverManifestSelectionPageUri);
                        }
                        return;
                    }
                    else
                    {
                        IsBusy = false;
                        ShowAlert("Driver number or password is incorrect");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch only logs the error and clears the busy indicator; the user sees no
                // message for failures on this path.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                IsBusy = false;
            }
        }
        /// <summary>
        /// Checks the driver number before the password and reports only the first empty field, so
        /// an empty number with an empty password shows only "Please enter driver number".
        /// </summary>
        private bool IsValid()
        {
            if (string.IsNullOrEmpty(DriverNumber))
            {
                ShowAlert("Please enter driver number");
                return false;
            }
            else if (string.IsNullOrEmpty(Password))
            {
                ShowAlert("Please enter password");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Asks for the permissions the app needs and returns whether location, storage and camera
        /// are usable. Bluetooth and background location are requested along the way, but their
        /// results do not affect the return value.
        /// </summary>
        private async Task<bool> CheckPermissionAccess()
        {
            // The custom Bluetooth permission is checked only when the OS major version is 12 or
            // higher, and it is requested only when it is already Denied.
            if (DeviceInfo.Version.Major >= 12)
            {
               
                var bluetoothConnectStatus = await Permissions.CheckStatusAsync<MyBluetoothPermission>();
                if(bluetoothConnectStatus == PermissionStatus.Denied)
                {
                    await Permissions.RequestAsync<MyBluetoothPermission>();
                }
            }
            // All four statuses are read before any request is made, so each later request
            // decision works on its status from before this call.
            var locationForegroundStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            var storageReadRequestStatus = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            var storageWriteRequestStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            var cameraRequestStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
            // Background location is asked for only right after foreground location is newly
            // granted in this call; if foreground was already Granted, this block is skipped and
            // background is never requested here.
            if (locationForegroundStatus == PermissionStatus.Denied || locationForegroundStatus == PermissionStatus.Unknown)
            {
                locationForegroundStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                if(locationForegroundStatus == PermissionStatus.Granted)
                {
                    var locationBackgroundStatus = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                    if (locationBackgroundStatus != PermissionStatus.Granted)
                    {
                        locationBackgroundStatus = await Permissions.RequestAsync<Permissions.LocationAlways>();
                    }
                }
            }
            // Storage is requested only on Denied, so an Unknown storage status passes through and
            // is not treated as a failure.
            if (storageReadRequestStatus == PermissionStatus.Denied)
            {
                storageReadRequestStatus = await Permissions.RequestAsync<Permissions.StorageRead>();
            }
            if (storageWriteRequestStatus == PermissionStatus.Denied)
            {
                storageWriteRequestStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
            }
            if (cameraRequestStatus == PermissionStatus.Denied || cameraRequestStatus == PermissionStatus.Unknown)
            {
                cameraRequestStatus = await Permissions.RequestAsync<Permissions.Camera>();
            }
            // Example: location Granted, camera Granted, storage read Unknown, storage write
            // Granted returns true; camera Unknown after its request returns false.
            if (locationForegroundStatus == PermissionStatus.Denied || locationForegroundStatus == PermissionStatus.Unknown || storageReadRequestStatus == PermissionStatus.Denied
                || storageWriteRequestStatus == PermissionStatus.Denied || cameraRequestStatus == PermissionStatus.Denied || cameraRequestStatus == PermissionStatus.Unknown)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Fire-and-forget alert: callers continue at once without waiting for the user to dismiss
        /// it, and dialog failures are only logged.
        /// </summary>
        private async void ShowAlert(string message)
        {
            try
            {
                await PageDialogService.DisplayAlertAsync("Alert", message, "Okay");
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }
        public ICommand StopsPageCommand => new DelegateCommand(HandleStopsPageClick);
        /// <summary>
        /// Induction-popup choice that goes to manifest selection: closes the popup, waits one
        /// second while busy, then starts GPS updates before navigating.
        /// </summary>
        public async void HandleStopsPageClick()
        {
            IsInductionDriverPopup = false;
            IsBusy = true;
            await Task.Delay(1000);
            ApplicationStateService.StartGPSUpdate();
            await NavigationService.NavigateAsync(PageUris.DriverManifestSelectionPageUri);
            IsBusy = false;
        }
        public ICommand ReceiveScanCommand => new DelegateCommand(HandleReceiveScanClick);
        /// <summary>
        /// Other induction-popup choice: starts polling instead of GPS updates and opens the
        /// receive-scan page with a scan type of 1 under the key "SacnType".
        /// </summary>
        public async void HandleReceiveScanClick()
        {
            IsInductionDriverPopup = false;
            IsBusy = true;
            await Task.Delay(1000);
            var param = new NavigationParameters();
            param.Add("SacnType", 1);
            ApplicationStateService.StartPolling();
            await NavigationService.NavigateAsync(PageUris.ReceiveScanPageUri, param);
            IsBusy = false;
        }
        public ICommand WhatsNewCommand => new DelegateCommand(HandleWhatsNewClick);
        /// <summary>
        /// Opens the What's New popup and fills it with release notes from the config settings,
        /// fetching the settings first only if none are loaded yet.
        /// </summary>
        public async void HandleWhatsNewClick()
        {
            IsOpenWhatsNewPopup = true;
            IsBusy = true;
            await Task.Delay(1000);
            if (ApplicationStateService.ConfigSettings == null || ApplicationStateService.ConfigSettings.Count == 0)
            {
                ApplicationStateService.ConfigSettings = await ApplicationStateService.GetConfigSettings(); //updated on selecting what's new
            }

            // Joins the values of the settings named "old_ver_notes", "stable_ver_notes" and
            // "test_ver_notes" in the order they appear in ConfigSettings, separated by two HTML
            // line breaks. For example, notes "A" and "B" become "A<br/><br/>B"; with no matching
            // settings, the text is empty.
            AppVersionNotes = RichTextSource.FromString(string.Join("<br/><br/>",
                     ApplicationStateService.ConfigSettings
                    .Where(x => new[] { "old_ver_notes", "stable_ver_notes", "test_ver_notes" }.Contains(x.Setting))
                    .Select(x => x.ValueForSetting)
                    .ToList()));

            IsBusy = false;
        }
        public ICommand OpenWhatsNewPopupCloseCommand => new DelegateCommand(HandleOpenWhatsNewPopupCloseClick);
        /// <summary>
        /// Closes the What's New popup and clears IsBusy, in case the popup was closed while the
        /// notes were still loading.
        /// </summary>
        public async void HandleOpenWhatsNewPopupCloseClick()
        {
            IsOpenWhatsNewPopup = false;
            IsBusy = false;
        }
        /// <summary>
        /// Set after an online or offline induction-driver login; the commands on that popup clear
        /// it again before navigating.
        /// </summary>
        private bool _isInductionDriverPopup;
        public bool IsInductionDriverPopup
        {
            get => _isInductionDriverPopup;
            set => SetProperty(ref _isInductionDriverPopup, value);
        }

        /// <summary>
        /// Opened after an admin account signs in online, and reopened when the second credentials
        /// fail or throw.
        /// </summary>
        private bool _isAdminUserPopup;
        public bool IsAdminUserPopup
        {
            get => _isAdminUserPopup;
            set => SetProperty(ref _isAdminUserPopup, value);
        }
        private bool _isOpenWhatsNewPopup;
        public bool IsOpenWhatsNewPopup
        {
            get => _isOpenWhatsNewPopup;
            set => SetProperty(ref _isOpenWhatsNewPopup, value);
        }
        /// <summary>
        /// Starts as an empty string through RichTextSource's conversion from string, so the notes
        /// view has a value before What's New is first opened.
        /// </summary>
        public RichTextSource _appVersionNotes = string.Empty;
        public RichTextSource AppVersionNotes

        {
            get => _appVersionNotes;
            set => SetProperty(ref _appVersionNotes, value);

        }

        public ICommand LoginIssueDriverCommand => new DelegateCommand(HandleLoginIssueDriverClick);
        /// <summary>
        /// Second-credential login from the admin popup: it authenticates DriverIssueNumber and
        /// IssueDriverPassword with true as the third argument. On success it runs the same
        /// background sync and manifest rules as a driver login, saves the detail with IsAdmin set,
        /// starts GPS and goes to manifest selection. It writes no activity log and none of the
        /// SecureStorage keys.
        /// </summary>
        public async void HandleLoginIssueDriverClick()
        {
            try
            {
                // Only one of the three branches runs, so an empty number shows its alert and
                // nothing else happens, just like the explicit return after an empty password.
                if(string.IsNullOrEmpty(DriverIssueNumber))
                {
                    ShowAlert("Please enter driver number");
                }
                else if(string.IsNullOrEmpty(IssueDriverPassword))
                {
                    ShowAlert("Please enter password");
                    return;
                }
                else
                {
                    IsBusy = true;
                    // A null result means the second credentials were rejected; the popup is
                    // reopened below so they can be entered again.
                    var driverDetail = await DriverService.Authenticate(DriverIssueNumber, IssueDriverPassword, true);
                    if (driverDetail != null)
                    {
                        // The popup is closed before the slower sync and manifest work so it is
                        // not left on screen during navigation.
                        IsAdminUserPopup = false;
                        var isOfflineDataUpdated = CacheService.UpdateDataFromPhoneToServer(ApplicationStateService);
                        if (isOfflineDataUpdated)
                        {
                            _ = Task.Run(async () =>
                            {
                                return ApplicationStateService.UpdateCacheDataToServer();
                            });
                        }
                        _ = Task.Run(async () =>
                        {
                            await StopService.GetExceptionCodes();
                        });
                        // Same rule as the driver login: zero or one manifest is stored on the
                        // saved detail, and two or more go into app state with no selection.
                        var driverManifests = await DriverService.GetDriverManifests(driverDetail.Id);
                        if (driverManifests == null || driverManifests.Count <= 1)
                        {
                            ApplicationStateService.DriverManifests = new List<DriverManifestDetail>();
                            ApplicationStateService.SelectedDriverManifest = null;

                            await DriverService.SaveDriverDetail(new DriverDetail()
                            {
                                DriverNumber = DriverIssueNumber,
                                Password = IssueDriverPassword,
                                FirstName = driverDetail.FirstName,
                                LastName = driverDetail.LastName,
                                Id = Convert.ToInt32(driverDetail.Id),
                                ManifestId = driverManifests?.Count > 0 ? driverManifests?.FirstOrDefault()?.Id : null,
                                ManifestNumber = driverManifests != null && driverManifests.Count > 0 ? driverManifests?.FirstOrDefault().ManifestNumber : null,
                                IsAdmin = true
                            });
                        }
                        else
                        {
                            ApplicationStateService.DriverManifests = driverManifests;
                            ApplicationStateService.SelectedDriverManifest = null;
                            await DriverService.SaveDriverDetail(new DriverDetail()
                            {
                                DriverNumber = DriverIssueNumber,
                                Password = IssueDriverPassword,
                                FirstName = driverDetail.FirstName,
                                LastName = driverDetail.LastName,
                                Id = Convert.ToInt32(driverDetail.Id),
                                IsAdmin = true
                            });
                        }

                        // GPS updates start before navigation, matching the non-induction driver
                        // path.
                        ApplicationStateService.StartGPSUpdate();
                        await NavigationService.NavigateAsync(PageUris.DriverManifestSelectionPageUri);
                        IsBusy = false;
                        return;
                    }
                    else
                    {
                        // The popup is reopened so the user can retry the second credentials
                        // without going through the first login again.
                        IsBusy = false;
                        ShowAlert("Driver number or password is incorrect");
                        IsAdminUserPopup = true;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported with the same wrong-credentials message as a rejected
                // login, and the admin popup is reopened for another try.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                IsBusy = false;
                ShowAlert("Driver number or password is incorrect");
                IsAdminUserPopup = true;
                return;
            }
        }
    }
}
