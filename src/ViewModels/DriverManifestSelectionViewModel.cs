/*
 * Shows the signed-in driver's manifests and lets the driver open one as the active route.
 * LoadManifestList builds the bound list from the "DriverManifests" cache entry. When that entry
 * is missing or empty, a three-minute dispatcher timer calls CheckDriverManifests on a worker
 * thread until a fetch returns a non-empty list; then the list is rebuilt on the main thread.
 * Choosing one manifest records it on the driver detail and in the cache, may mark the route
 * opened, logs activity for non-admins and moves on to the stops list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Input;
using TaldeNo.Models;
using TaldeNo.PubSubEvents;
using TaldeNo.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Devices;

namespace TaldeNo.ViewModels;

/// <summary>
/// Bound view model: the properties below drive the manifest list, the empty-state text and the
/// header line with the driver's name and number.
/// </summary>
public class DriverManifestSelectionViewModel : BaseViewModel
{
    private ObservableCollection<DriverManifestDetail> _driverManifests;
    private string _driverInfo;

    public ObservableCollection<DriverManifestDetail> DriverManifests
    {
        get => _driverManifests;
        set => SetProperty(ref _driverManifests, value);
    }
    public string DriverInfo
    {
        get => _driverInfo;
        set => SetProperty(ref _driverInfo, value);
    }
    /// <summary>
    /// Starts true, so the page shows the list state until a load finds no manifests.
    /// </summary>
    private bool _isManifestFound = true;
    public bool IsManifestFound
    {
        get => _isManifestFound;
        set => SetProperty(ref _isManifestFound, value);
    }
    private string _noManifestInfo = "NotFound";
    public string NoManifestInfo
    {
        get => _noManifestInfo;
        set => SetProperty(ref _noManifestInfo, value);
    }
    private string _manifestInfo = "Please select a driver manifest from the below list to open that route.";
    public string ManifestInfo
    {
        get => _manifestInfo;
        set => SetProperty(ref _manifestInfo, value);
    }
    public Microsoft.Maui.Dispatching.IDispatcherTimer ManifestPullTimer { get; set; }
    public IApplicationStateService ApplicationStateService { get; }
    public ICacheService CacheService { get; }
    public IPageDialogService PageDialogService { get; }
    public IDriverService DriverService { get; }
    public IGeoLocationService GeoLocationService { get; }
    public IDeviceInfoService DeviceInfoService { get; }
    public IEventAggregator EventAggregator { get; }

    public DriverManifestSelectionViewModel(
                   INavigationService navigationService,
                   IApplicationStateService applicationStateService,
                   ICacheService cacheService,
                   IPageDialogService pageDialogService,
                   IDriverService driverService,
                   IGeoLocationService geoLocationService,
                   IDeviceInfoService deviceInfoService,
                   IEventAggregator eventAggregator)
                   : base(navigationService)
    {
        ApplicationStateService = applicationStateService;
        CacheService = cacheService;
        PageDialogService = pageDialogService;
        DriverService = driverService;
        GeoLocationService = geoLocationService;
        DeviceInfoService = deviceInfoService;
        EventAggregator = eventAggregator;

        IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;

        // Falls back to an empty string when no driver is signed in; DriverNumber is later copied
        // into the activity log.
        DriverNumber = ApplicationStateService.SignedInDriverDetail?.DriverNumber ?? "";

        DriverInfo = $"{ApplicationStateService.SignedInDriverDetail.FirstName} {ApplicationStateService.SignedInDriverDetail.LastName} : {ApplicationStateService.SignedInDriverDetail.DriverNumber}";

        NoManifestInfo = "NotFound";

        ManifestInfo = "Please select a driver manifest from the below list to open that route.";
    }

    /// <summary>
    /// Stops any current timer before making a new one, so repeated calls leave only the newest
    /// timer running.
    /// </summary>
    public void StartPolling()
    {
        ManifestPullTimer?.Stop();

        ManifestPullTimer = Application.Current.Dispatcher.CreateTimer();
        // Matches the three minutes added to ManifestSyncDate in the "Next Check at" text.
        ManifestPullTimer.Interval = TimeSpan.FromMinutes(3);
        ManifestPullTimer.Tick += (s, e) =>
        {
            // Ticks arrive on the dispatcher; Task.Run moves the network fetch off the UI thread.
            Task.Run(CheckDriverManifests);
        };
        ManifestPullTimer.Start();
    }

    public void StopPolling()
    {
        ManifestPullTimer?.Stop();
    }

    /// <summary>
    /// async void, so callers cannot await it; every exception is swallowed, which keeps a failed
    /// fetch from ending the app but also leaves the screen unchanged. The list is reloaded on the
    /// main thread, whichever thread the fetch ran on.
    /// </summary>
    public async void CheckDriverManifests()
    {
        try
        {
            // The fetched list is used only to decide whether to stop polling; LoadManifestList
            // then reads the "DriverManifests" cache entry, not this variable.
            var manifestList = await DriverService.GetDriverManifests(ApplicationStateService.SignedInDriverDetail.Id);
            if (manifestList != null && manifestList.Count > 0)
            {
                StopPolling();
            }
            // Needed because a timer tick runs this method inside Task.Run, and LoadManifestList
            // changes bound properties.
            MainThread.BeginInvokeOnMainThread(LoadManifestList);
        }
        catch (Exception)
        {
        }
    }

    public override async void OnNavigatedTo(INavigationParameters parameters)
    {
        // Drops earlier subscriptions before subscribing, so returning to this page does not add a
        // second message handler.
        ApplicationStateService.UnsubscribeEvents();

        IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;

        // The token is kept on the shared state service so a later UnsubscribeEvents call can
        // release this subscription.
        ApplicationStateService.NewMessageSubscriptionToken = EventAggregator.GetEvent<DriverMessagesEvent>().Subscribe(UpdateNewMessageStatus);

        LoadManifestList();
    }

    /// <summary>
    /// async void and called without awaiting, from navigation and from the main-thread callback
    /// after a fetch.
    /// </summary>
    private async void LoadManifestList()
    {
        // A new collection each time, so entries from an earlier load never stay in the list.
        DriverManifests = new ObservableCollection<DriverManifestDetail>();

        // Clears any earlier selection in both the cache and the shared state, so a manifest
        // opened before is not kept as selected.
        CacheService.ClearCacheByKey("SelectedDriverManifest");
        ApplicationStateService.SelectedDriverManifest = null;

        if (CacheService.CacheAvailable("DriverManifests"))
        {
            var manifestList = CacheService.GetCacheByKey<List<DriverManifestDetail>>("DriverManifests");
            if (manifestList == null || manifestList.Count == 0)
            {
                IsManifestFound = false;
                StartPolling();
                // Uses today's local date, e.g. 03/07/2025; the message below reads, for a sync at
                // 09:15 AM, "Last time checked was 09:15 AM - Next Check at 09:18 AM".
                NoManifestInfo = $"Waiting on First Manifest or Pickup Stops for {DateTime.Now:MM/dd/yyyy}";
                ManifestInfo = $"You have not received any stops for today yet. Last time checked was {ApplicationStateService.ManifestSyncDate:hh:mm tt} -  Next Check at {ApplicationStateService.ManifestSyncDate.AddMinutes(3):hh:mm tt}";
                ShowAlert(ManifestInfo);
            }
            else
            {
                IsManifestFound = true;
                StopPolling();
                NoManifestInfo = "NotFound";
                ManifestInfo = "Please select a driver manifest from the below list to open that route.";
            }

            // A null cached value takes the empty-list path above; this makes the loop below run
            // zero times instead of throwing.
            manifestList ??= new List<DriverManifestDetail>();

            // Id of the first manifest with status 10, or the default value when none has it.
            var activeManifest = manifestList.Where(x => x.StatusId == 10).Select(x => x.Id).FirstOrDefault();
            // Visibility example: statuses [1, 10, 20] show only the status-10 entry. With no
            // status-10 entry, [1, 20, 1] hides the status-20 one and shows both status-1 entries.
            foreach (var manifest in manifestList)
            {
                if (activeManifest == manifest.Id)
                {
                    manifest.IsVisible = true;
                }
                else if (activeManifest > 0)
                {
                    manifest.IsVisible = false;
                }
                else if (manifest.StatusId == 20)
                {
                    manifest.IsVisible = false;
                }
                else
                {
                    manifest.IsVisible = true;
                }
                // Resets every checkbox so no manifest starts out chosen.
                manifest.IsSelect = false;
                // Each Add is posted to the main thread separately; posts run in the loop's order,
                // and any failure while adding is ignored.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        DriverManifests.Add(manifest);
                    }
                    catch { }
                });
            }
        }
        else
        {
            // A missing cache entry is treated like an empty list: polling starts and the driver
            // is alerted.
            StartPolling();
            IsManifestFound = false;
            NoManifestInfo = $"Waiting on First Manifest or Pickup Stops for {DateTime.Now:MM/dd/yyyy}";
            ManifestInfo = $"You have not received any stops for today yet. Last time checked was {ApplicationStateService.ManifestSyncDate:hh:mm tt} -  Next Check at {ApplicationStateService.ManifestSyncDate.AddMinutes(3):hh:mm tt}";
            ShowAlert(ManifestInfo);
        }
    }

    /// <summary>
    /// Each read of this property builds a new DelegateCommand.
    /// </summary>
    public ICommand LogOutCommand => new DelegateCommand(HandleLogOutButtonClick);
    public async void HandleLogOutButtonClick()
    {
        await NavigationService.GoBackToAsync(PageUris.LoginInPageUri);
    }

    public ICommand GoToManifestCommand => new DelegateCommand(HandleGoToManifestButtonClick);
    /// <summary>
    /// Requires exactly one checked manifest; zero or several show an alert and return before
    /// IsBusy is set.
    /// </summary>
    public async void HandleGoToManifestButtonClick()
    {
        var selectedManifests = DriverManifests.Where(x => x.IsSelect).ToList();

        if (selectedManifests.Count <= 0)
        {
            ShowAlert("Please select a manifest to start your route");
            return;
        }

        if (selectedManifests.Count > 1)
        {
            ShowAlert("Please select only one manifest to start your route");
            return;
        }

        IsBusy = true;

        foreach (var manifest in DriverManifests)
        {
            if (manifest.IsSelect)
            {
                // A blank number or "pending" in any letter case clears the manifest id and number
                // on the driver detail instead of copying them.
                if (string.IsNullOrEmpty(manifest.ManifestNumber) || manifest.ManifestNumber.ToLower() == "pending")
                {
                    ApplicationStateService.SignedInDriverDetail.ManifestId = null;
                    ApplicationStateService.SignedInDriverDetail.ManifestNumber = null;
                }
                else
                {
                    ApplicationStateService.SignedInDriverDetail.ManifestId = manifest.Id;
                    ApplicationStateService.SignedInDriverDetail.ManifestNumber = manifest.ManifestNumber;
                }

                // Status 1 is the only case that opens the route: with a location fix it stamps
                // the open time and coordinates and sets status 10. Without a fix, nothing is
                // stamped or sent and the status stays 1.
                if (manifest.StatusId == 1)
                {
                    Location location = await GeoLocationService.GetLocationAsync();

                    if (location != null)
                    {
                        manifest.OnRouteDateTime = ApplicationStateService.GetCurrentDateTime(true);
                        manifest.OpenRouteGeoLat = (decimal?)location.Latitude;
                        manifest.OpenRouteGeoLong = (decimal?)location.Longitude;
                        manifest.StatusId = 10;

                        // Sends the status update without awaiting it, so navigation does not wait
                        // on the network.
                        _ = Task.Run(async () =>
                        {
                            await DriverService.UpdateDriverManifestStatus(manifest);
                        });

                        //Doing below code , so this will work even in case of no internet
                        ApplicationStateService.SelectedDriverManifest = manifest;
                        CacheService.SaveToCache("SelectedDriverManifest", manifest);
                    }
                }
                //Doing below code , so this will work even in case of no internet
                ApplicationStateService.SelectedDriverManifest = manifest;
                CacheService.SaveToCache("SelectedDriverManifest", manifest);
                // Saved after the manifest id and number above have been set or cleared.
                await DriverService.SaveDriverDetail(ApplicationStateService.SignedInDriverDetail);
            }
        }

        // The activity log is written when IsAdmin is null or false; only an explicit true skips
        // it.
        if (!ApplicationStateService.SignedInDriverDetail.IsAdmin.HasValue || !ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
        {
            await InsetDriverActivityLog();
        }

        // Called before navigating, so the shared state service's own polling is started once a
        // route is opened.
        ApplicationStateService.StartPolling();

        await NavigationService.NavigateAsync(PageUris.StopsListPageUri);

        // Reset after the navigation call returns.
        IsBusy = false;
    }

    /// <summary>
    /// async void: callers continue at once and the dialog may still be open. A failure to show it
    /// is reported through App Center rather than thrown.
    /// </summary>
    private async void ShowAlert(string message)
    {
        try
        {
            await PageDialogService.DisplayAlertAsync("Alert", message, "Okay");
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    public ICommand RefreshDataNowCommand => new DelegateCommand(HandleRefreshDataNowButtonClick);
    public void HandleRefreshDataNowButtonClick()
    {
        // CheckDriverManifests is async void, so IsBusy is set back to false without waiting for
        // the fetch.
        IsBusy = true;
        CheckDriverManifests();
        IsBusy = false;
    }
    /// <summary>
    /// Best-effort: any exception, including from the location lookup or the service call, is
    /// swallowed and the route still opens.
    /// </summary>
    private async Task InsetDriverActivityLog()
    {
        try
        {
            // The device's unique number is stored in the PhoneNumber field of the log.
            string uniqueNumber = DeviceInfoService.GetUniqueNumber();

            DriverActivityLog activityLog = new DriverActivityLog();

            Location location = await GeoLocationService.GetLocationAsync();
            // Without a location fix the coordinates stay unset and the log is still sent.
            if (location != null)
            {
                activityLog.GeoLat = (decimal?)location.Latitude;
                activityLog.GeoLong = (decimal?)location.Longitude;
            }

            activityLog.IsActive = true;
            activityLog.LoginDatetime = ApplicationStateService.GetCurrentDateTime(true);
            activityLog.DriverNumber = DriverNumber;
            activityLog.PhoneNumber = uniqueNumber;
            // A login activity is written on each route open; the manifest id comes from the driver
            // detail set above and may be null.
            activityLog.ActivityType = (int)Utils.ActivityType.Login;
            activityLog.RecordNote = "";
            // App and OS versions plus device maker, model and name come from the MAUI AppInfo and
            // DeviceInfo APIs.
            activityLog.AppVersion = AppInfo.VersionString;
            activityLog.OsVersion = DeviceInfo.VersionString;
            activityLog.PhoneManf = DeviceInfo.Manufacturer;
            activityLog.PhoneModel = DeviceInfo.Model;
            activityLog.PhoneName = DeviceInfo.Name;
            activityLog.DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id;
            activityLog.DriverManifestId = ApplicationStateService.SignedInDriverDetail.ManifestId;

            await DriverService.InsertDriverActivityLog(activityLog);
        }
        catch
        {

        }
    }

    public ICommand DriverMessagesCommand => new DelegateCommand(HandleDriverMessagesClick);
    public async void HandleDriverMessagesClick()
    {
        // Opens the driver messages page.
        await NavigationService.NavigateAsync(PageUris.DriverMessagesPagePageUri);
    }
}
