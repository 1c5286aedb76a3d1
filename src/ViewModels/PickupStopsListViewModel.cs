/*
 * Drives the screen that lists the pickup stops sharing one pickup name with the stop passed in on
 * navigation. OnNavigatedTo resolves that stop, refreshes the online/offline state and the message
 * subscription, then PopulateList filters the shared ApplicationStateService.MobileStops, computes
 * group totals, formats each row through PresentStop and adds it to PickupStopsList on the main
 * thread. Commands act on a tapped row: Arrive stamps the arrival time, saves the stop to the
 * server or the local cache and opens the pickup or detail page; the exception popup collects a
 * type-3 code and notes, saves the stop the same way, writes it back into shared state and
 * rebuilds the list. ApplicationStateService.IsWorkInOffline is the shared mode flag: null means
 * online, true means offline.
 */
using Prism.Commands;
using Prism.Navigation;
using System.Collections.ObjectModel;
using System;
using Prism.Services;
using System.Threading.Tasks;
using TaldeNo.Services;
using System.Collections.Generic;
using System.Linq;
using TaldeNo.Models;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Devices.Sensors;
using AutoMapper;
using Prism.Events;
using Mopups.Services;
using TaldeNo.PubSubEvents;
using Microsoft.Maui.ApplicationModel;
using System.Windows.Input;

namespace TaldeNo.ViewModels
{
    public class PickupStopsListViewModel : BaseViewModel
    {
        #region === Constructor ===
        /// <summary>
        /// Only copies the injected services and fills the header texts; the stop list itself is
        /// built later in OnNavigatedTo.
        /// </summary>
        public PickupStopsListViewModel(INavigationService navigationService,
            IApplicationStateService applicationStateService,
            ICacheService cacheService,
            IStopService stopService,
            IConnectivityService connectivityService, IGeoLocationService geoLocationService,
            IPageDialogService pageDialogService,IMapper mapper,IEventAggregator eventAggregator,IBluetoothSerialService bluetoothSerialService)
            : base(navigationService)
        {
            ApplicationStateService = applicationStateService;
            CacheService = cacheService;
            StopService = stopService;
            ConnectivityService = connectivityService;
            GeoLocationService = geoLocationService;
            PageDialogService = pageDialogService;
            Mapper = mapper;
            EventAggregator = eventAggregator;
            BluetoothSerialService = bluetoothSerialService;
            // Takes the unread-message flag once here; OnNavigatedTo reads it again and the
            // DriverMessagesEvent subscription keeps it current.
            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
            // With no signed-in driver both null-conditional parts give null, so DriverInfo
            // becomes a single space rather than throwing.
            this.DriverInfo = ApplicationStateService.SignedInDriverDetail?.FirstName + " " + ApplicationStateService.SignedInDriverDetail?.LastName;
            this.DriverNumber = ApplicationStateService.SignedInDriverDetail?.DriverNumber??"";
            // A driver without a manifest number sees "Manifest : Pending".
            this.DriverManifestInfo = "Manifest : "+(ApplicationStateService.SignedInDriverDetail?.ManifestNumber ?? "Pending");
        }
        #endregion
        #region === Private Variables ===
        private bool _drawerStatus;
        /// <summary>
        /// Starts true until PopulateList recomputes it from the group's statuses.
        /// </summary>
        private bool _isStopsCompleted = true;
        private MobileStopViewModel _stopsInfo;
        /// <summary>
        /// Holds the last location GetGeoLocation obtained; a failed lookup leaves the previous
        /// value in place.
        /// </summary>
        private Location _itemDeliveryGeoLocation = null;
        private MobileStopViewModel _stop;
        /// <summary>
        /// The row the exception popup was opened for; HandleStopExceptionClick maps this object to
        /// the stop it saves.
        /// </summary>
        private MobileStopViewModel _expStopsInfo;
        private bool _isShowPickupExceptionPopupWindow;
        private string _selectedException;
        private string _deliveryNotes;
        /// <summary>
        /// Stays null until ShowStopExceptionClick builds the display strings for the popup picker.
        /// </summary>
        private ObservableCollection<string> _exceptionCode;
        /// <summary>
        /// Created non-null so the type-3 filter in ShowStopExceptionClick works even when the
        /// cache holds no codes.
        /// </summary>
        private ObservableCollection<ExceptionCodes> _exceptionCodesData = new ObservableCollection<ExceptionCodes>();
        private ObservableCollection<MobileStopViewModel> _pickupStopsList = new ObservableCollection<MobileStopViewModel>();

        #endregion
        #region === Public Variables ===
        public bool DrawerStatus
        {
            set
            {
                SetProperty(ref _drawerStatus, value);
            }
            get
            {
                return _drawerStatus;
            }
        }

        public bool IsStopsCompleted
        {
            set
            {
                SetProperty(ref _isStopsCompleted, value);
            }
            get
            {
                return _isStopsCompleted;
            }
        }
        public MobileStopViewModel StopsInfo
        {
            get { return _stopsInfo; }
            set
            {
                SetProperty(ref _stopsInfo, value);
            }
        }
        public Location ItemDeliveryGeoLocation
        {
            get { return _itemDeliveryGeoLocation; }
            set
            {

                SetProperty(ref _itemDeliveryGeoLocation, value);

            }
        }
        public MobileStopViewModel Stop
        {
            get { return _stop; }
            set
            {
                SetProperty(ref _stop, value);
            }
        }
        public MobileStopViewModel ExpStopsInfo
        {
            get { return _expStopsInfo; }
            set
            {
                SetProperty(ref _expStopsInfo, value);
            }
        }
        public bool IsShowPickupExceptionPopupWindow
        {
            get { return _isShowPickupExceptionPopupWindow; }
            set
            {
                SetProperty(ref _isShowPickupExceptionPopupWindow, value);
            }
        }
        public string SelectedException
        {
            get { return _selectedException; }
            set
            {
                SetProperty(ref _selectedException, value);
            }
        }
        public string DeliveryNotes
        {
            get { return _deliveryNotes; }
            set
            {
                SetProperty(ref _deliveryNotes, value);
            }
        }
        public ObservableCollection<string> ExceptionCode
        {
            get { return _exceptionCode; }
            set
            {
                SetProperty(ref _exceptionCode, value);
            }
        }
        /// <summary>
        /// Full code records behind the ExceptionCode strings; HandleStopExceptionClick searches
        /// them to turn the picked string back into a record.
        /// </summary>
        public ObservableCollection<ExceptionCodes> ExceptionCodesData
        {
            get
            {
                return _exceptionCodesData;
            }
            set
            {
                if (value != _exceptionCodesData)
                {
                    SetProperty(ref _exceptionCodesData, value);
                }
            }
        }

        /// <summary>
        /// PopulateList replaces this collection on each run instead of clearing it, so the view
        /// rebinds to the new instance through SetProperty.
        /// </summary>
        public ObservableCollection<MobileStopViewModel> PickupStopsList
        {
            get
            {
                return _pickupStopsList;
            }
            set
            {
                SetProperty(ref _pickupStopsList, value);
            }
        }
        public ICacheService CacheService { get; }
        public IStopService StopService { get; }
        public IApplicationStateService ApplicationStateService { get; }
        public IConnectivityService ConnectivityService { get; }
        public IGeoLocationService GeoLocationService { get; }
        public IPageDialogService PageDialogService { get; }
        public IMapper Mapper { get; }
        public IEventAggregator EventAggregator { get; }
        public IBluetoothSerialService BluetoothSerialService { get; }

        #endregion
        #region === Methods ===
        /// <summary>
        /// Stores the location only when one is returned, but hands the caller the raw result,
        /// which may be null.
        /// </summary>
        private async Task<Location> GetGeoLocation()
        {
            Location location = await GeoLocationService.GetLocationAsync();
            if (location != null)
            {
                ItemDeliveryGeoLocation = location;
            }
            return location;
        }

        /// <summary>
        /// async void, as the navigation override requires; exceptions after the first await are
        /// not returned to Prism.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            this.DrawerStatus = false;
            this.IsBusy = true;
            // The busy indicator is raised and the screen waits one second before anything else is
            // read.
            await Task.Delay(1000);
            // Not awaited, so the list is built without waiting for the location lookup to finish.
            GetGeoLocation();
            // Drops earlier subscriptions before a new token is stored, so returning to this page
            // does not leave several DriverMessagesEvent handlers attached.
            ApplicationStateService.UnsubscribeEvents();
            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
            ApplicationStateService.NewMessageSubscriptionToken = EventAggregator.GetEvent<DriverMessagesEvent>().Subscribe(UpdateNewMessageStatus);
            // A false flag (online chosen but not confirmed) becomes null, fully online, once a
            // connection check passes; true, offline by choice, is kept.
            if (ApplicationStateService.IsWorkInOffline.HasValue)
            {
                if (!ApplicationStateService.IsWorkInOffline.Value && ConnectivityService.CheckConnectivity())
                {
                    ApplicationStateService.IsWorkInOffline = null;
                }
            }
            // IsConnectionAvailable is true whenever the flag has any value, and the status text
            // then reads "Offline"; null gives false and "ONLINE".
            IsConnectionAvailable = ApplicationStateService.IsWorkInOffline.HasValue;
            this.ConnectivityStatusText = this.IsConnectionAvailable ? "Offline" : "ONLINE";
            // The "stop" parameter must be present on the first visit; a page gone back from
            // without it keeps the group's stop. PopulateList reads Stop.PickupStopName to
            // filter, so this mapping has to happen first.
            Stop = Mapper.Map<MobileStopViewModel>(parameters["stop"] ?? Stop);
            PopulateList();
            this.IsBusy = false;
        }

        /// <summary>
        /// Rebuilds PickupStopsList from shared state; any exception is only reported to App
        /// Center, leaving whatever rows were queued so far.
        /// </summary>
        private void PopulateList()
        {
            try
            {
                // Filters pickups whose PickupStopName equals the current Stop's name, so the
                // grouping yields at most one group; if none match, the list stays empty and Stop
                // is left as it was.
                var groupedStops = Mapper.Map<List<MobileStopViewModel>>(ApplicationStateService.MobileStops)
                    .Where(x => x.IsPickup.HasValue && x.IsPickup.Value && !string.IsNullOrEmpty(x.PickupStopName) && x.PickupStopName == Stop.PickupStopName)
                    .GroupBy(x => x.PickupStopName)
                    .ToList();
                PickupStopsList = new ObservableCollection<MobileStopViewModel>();
                // Runs at most once, since every stop that passed the filter shares one
                // PickupStopName.
                foreach (var group in groupedStops)
                {
                    // Row numbering is one-based: the counter is incremented before
                    // GetStopDescription is called, so the first row gets 1.
                    int index = 0;
                    var groupStops = group.ToList();
                    // The predicate tests Stop rather than x, and the group only exists when
                    // Stop.PickupStopName is non-empty, so every stop is kept; Stop becomes the
                    // group member with the lowest Status.
                    Stop = groupStops.Where(x => !string.IsNullOrEmpty(Stop.PickupStopName)).OrderBy(x => x.Status).FirstOrDefault();
                    Stop.TotalPickupStops = groupStops.Count;
                    // Stops without a requested count add nothing: ReqPuPcs of 2, null and 5 give
                    // a total of 7.
                    Stop.TotalPickupPcs = groupStops.Where(x => x.ReqPuPcs.HasValue).Sum(x => x.ReqPuPcs.Value);
                    Stop.TotalPickupPallets = groupStops.Where(x => x.ReqPuPallets.HasValue).Sum(x => x.ReqPuPallets.Value);
                    // The header read Stop before its totals were written.
                    RaisePropertyChanged(nameof(Stop));
                    // True when any stop in the group has status 20, not when all of them do.
                    IsStopsCompleted = groupStops.Any(x => x.Status == 20);
                    // Rows are shown in StopName order, which also decides which row gets which
                    // numbered header.
                    foreach (var item in groupStops.OrderBy(x => x.StopName))
                    {
                        // Each row carries the group totals as well, so a row template can show
                        // them without reaching the header's Stop.
                        item.TotalPickupStops = groupStops.Count;
                        item.TotalPickupPcs = groupStops.Where(x => x.ReqPuPcs.HasValue).Sum(x => x.ReqPuPcs.Value);
                        item.TotalPickupPallets = groupStops.Where(x => x.ReqPuPallets.HasValue).Sum(x => x.ReqPuPallets.Value);
                        PresentStop(item);
                        index++;
                        item.StopHeaderDescription = GetStopDescription(index);
                        // Queued onto the main thread, so rows may appear after PopulateList has
                        // returned.
                        InsertOrUpdateToSource(PickupStopsList, item);
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Fills a stop's display fields for a list row: received time, exception pieces, priority
        /// colour, piece details, shortened texts, sync state and photo counts. The stop list
        /// shows its rows the same way.
        /// </summary>
        public static void PresentStop(MobileStopViewModel item)
        {
            // Gives text of the form "MM/dd/yyyy at hh:mm tt" from RecordCreated, in the current
            // culture.
            item.StopRecivedAt = item.RecordCreated.ToString("MM/dd/yyyy") + " at " + item.RecordCreated.ToString("hh:mm tt");
            // Exception pieces are the sum of the four exception counters, for example 1 not
            // received plus 2 damaged gives 3.
            item.ExceptionPcs = item.ExpItemNotReceived + item.ExpCustRejDamage + item.ExpCustRejOther + item.ExpDrvLostTransit;
            // Priority 1 is orange, 2 is red, and any other value is green.
            if (item.PriorityLevel == 1)
            {
                item.PriorityLevelColor = "Orange";
            }
            else if (item.PriorityLevel == 2)
            {
                item.PriorityLevelColor = "Red";
            }
            else
            {
                item.PriorityLevelColor = "Green";
            }
            // With items, Tot Pcs counts ItemDetail entries; otherwise it uses the requested
            // delivery pieces.
            item.PcsDetails = $"Tot Pcs: {(item.IsStopWithItems ? item.ItemDetail.Count() : item.ReqDelPcs)} | Tot Pallets: {item.ReqDelPallets} | Tot Wgt:{item.Weight} | HazMat:{item.Hazmat}";
            // Rows start collapsed with their expandable sections at zero height and the exception
            // area hidden.
            item.OpenSectionHeight = "0";
            item.DeliveredDetailsHeight = "0";
            item.IsExceptionShow = false;
            // Texts longer than 25 characters are cut to 25 and given "..": a 30-character
            // description becomes 27 characters; shorter or null texts pass through unchanged.
            item.ShipmentShortDescription = item.ShipmentDescription != null && item.ShipmentDescription.Length > 25 ? item.ShipmentDescription.Substring(0, 25) + ".." : item.ShipmentDescription;
            item.ShipmentShortNotes = item.ShipmentNotes != null && item.ShipmentNotes.Length > 25 ? item.ShipmentNotes.Substring(0, 25) + ".." : item.ShipmentNotes;
            item.DeliveryShortNotes = item.DeliveryNotes != null && item.DeliveryNotes.Length > 25 ? item.DeliveryNotes.Substring(0, 25) + ".." : item.DeliveryNotes;
            item.PickupShipmentShortDescription = item.PickupShipmentDescription != null && item.PickupShipmentDescription.Length > 25 ? item.PickupShipmentDescription.Substring(0, 25) + ".." : item.PickupShipmentDescription;
            item.PickupShipmentShortNotes = item.PickupShipmentNotes != null && item.PickupShipmentNotes.Length > 25 ? item.PickupShipmentNotes.Substring(0, 25) + ".." : item.PickupShipmentNotes;
            item.PickupShortNotes = item.PickupNotes != null && item.PickupNotes.Length > 25 ? item.PickupNotes.Substring(0, 25) + ".." : item.PickupNotes;
            // This value is replaced by every branch of the sync block below, which decides the
            // final text.
            item.ServerSyncDetails = item.DeliverySyncDate.HasValue ? item.DeliverySyncDate.Value.ToString("hh:mm tt") + " - succeeded" : "Failed";
            item.ExceptionCodeDetails = item.ExceptionCodeNavigation != null ? item.ExceptionCodeNavigation.ExceptionCode + "-" + item.ExceptionCodeNavigation.Description : "";
            // A null second address line becomes empty so the row shows no "null" text.
            item.Address2 = item.Address2 == null ? "" : item.Address2;
            item.ShipDateToDisplay = !item.ShipDate.HasValue ? "" : item.ShipDate.Value.ToString("MM/dd/yyyy");
            item.ItemsCount = item.IsStopWithItems ? item.ItemDetail.Count() : 0;
            // A sync date means the server accepted the stop, so the retry time and count are
            // cleared and the text shows green.
            if (item.DeliverySyncDate.HasValue)
            {
                item.ServerSyncDetails = item.DeliverySyncDate.Value.ToString("hh:mm tt") + " - succeeded";
                item.SyncTryingDate = null;
                item.SyncTryingCount = 0;
                item.ServerSyncDetailsColor = "#12f10f";
            }
            else if (item.SyncTryingDate.HasValue)
            {
                item.ServerSyncDetails = "Failed" + (!item.SyncTryingDate.HasValue ? "" : "-" + item.SyncTryingDate.Value.ToString("hh:mm tt") + "(" + item.SyncTryingCount.ToString() + ")");
                item.ServerSyncDetailsColor = "Red";
            }
            else
            {
                item.ServerSyncDetails = "Waiting";
                item.ServerSyncDetailsColor = "#F26730";
            }
            // Photo counts read taken/original, for example 2/4.
            item.PaperworkPhotoCountDetails = item.PaperworkPhotoCount.ToString() + "/" + item.PaperworkPhotoCountOriginal.ToString();
            item.PodPaperworkPhotoCountDetails = item.PODPaperworkPhotoCount.ToString() + "/" + item.PODPaperworkPhotoCountOriginal.ToString();
            item.FreightPhotoCountDetails = item.FreightPhotoCount.ToString() + "/" + item.FreightPhotoCountOriginal.ToString();
            // A null pickup photo count is shown as 0.
            int pickupPhotoCount = item.PickupPhotoCount.HasValue ? item.PickupPhotoCount.Value : 0;
            item.PickupPhotoCountDetails = pickupPhotoCount.ToString() + "/" + item.PickupPhotoCountOriginal.ToString();
        }

        /// <summary>
        /// Adds the stop to the bound collection from the main thread, which matters when
        /// PopulateList runs on a background thread after an exception save.
        /// </summary>
        private async void InsertOrUpdateToSource(ObservableCollection<MobileStopViewModel> source, MobileStopViewModel stop)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // The presence check is by stop_event_id, while the removal is given the
                    // incoming object itself.
                    if (source.Any(x => x.stop_event_id == stop.stop_event_id))
                    {
                        source.Remove(stop);
                    }
                    source.Add(stop);
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                }
            });
        }
        #endregion
        #region === Commands ===

        /// <summary>
        /// Each read of a command property creates a new DelegateCommand.
        /// </summary>
        public ICommand ToggleSideDrawerCommand => new DelegateCommand(HandleToggleSideDrawerClick);
        public void HandleToggleSideDrawerClick()
        {
            this.DrawerStatus = !this.DrawerStatus;
        }
        public ICommand ClickOnlineStatusCommand => new DelegateCommand(HandleClickOnlineStatusClick);
        /// <summary>
        /// The label decides the direction: from "ONLINE" the driver switches to offline at once,
        /// and from "Offline" the app opens the cache update page with the current stop.
        /// </summary>
        public async void HandleClickOnlineStatusClick()
        {
            if (this.ConnectivityStatusText == "ONLINE")
            {
                // Sets the same state CheckConnectivity would, so later saves go to the local
                // cache.
                ApplicationStateService.IsWorkInOffline = true;
                IsConnectionAvailable = true;
                this.ConnectivityStatusText = this.IsConnectionAvailable ? "Offline" : "ONLINE";
            }
            else
            {
                this.IsBusy = true;
                // The short delay lets the busy indicator show before navigation starts; IsBusy is
                // not reset here.
                await Task.Delay(100);
                NavigationParameters parameters=new NavigationParameters();
                // The update page gets the stop as a MobileStop model, not as the row view model.
                parameters.Add("stop", Mapper.Map<MobileStop>(Stop));
                await NavigationService.NavigateAsync(PageUris.UpdateCachePageUri, parameters);
            }
        }
       
       
        public ICommand CloseCommand => new DelegateCommand(HandleCloseCommandClick);
        public async void HandleCloseCommandClick()
        {
            await NavigationService.GoBackAsync();
        }
        /// <summary>
        /// Indexes 1 to 10 get a numbered header; any other index, such as an 11th pickup, gets the
        /// unnumbered text.
        /// </summary>
        private string GetStopDescription(int index)
        {
            switch (index)
            {
                case 1:
                    return "Destination Pickup 1 Details";
                case 2:
                    return "Destination Pickup 2 Details";
                case 3:
                    return "Destination Pickup 3 Details";
                case 4:
                    return "Destination Pickup 4 Details";
                case 5:
                    return "Destination Pickup 5 Details";
                case 6:
                    return "Destination Pickup 6 Details";
                case 7:
                    return "Destination Pickup 7 Details";
                case 8:
                    return "Destination Pickup 8 Details";
                case 9:
                    return "Destination Pickup 9 Details";
                case 10:
                    return "Destination Pickup 10 Details";
                default:
                    return "Destination Pickup Details";
            }
        }

      
        public ICommand ArriveCommand => new DelegateCommand<MobileStopViewModel>(HandleArriveButtonClick);
        /// <summary>
        /// Arrival on a row: ignored for a null row, blocked for non-admin drivers with unread
        /// messages, otherwise the arrival time is stamped and the stop saved before moving on.
        /// </summary>
        public void HandleArriveButtonClick(MobileStopViewModel stop)
        {
            if (stop == null)
            {
                return;
            }
            // A null IsAdmin counts as not admin, so only drivers with IsAdmin true skip the
            // unread-message check.
            if (!this.ApplicationStateService.SignedInDriverDetail.IsAdmin.HasValue || !this.ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
            {
                // Either the page's own flag or the shared service flag is enough to block the
                // action.
                if (this.IsNewMessageAvailable)
                {
                    this.ShowOpenMessagesAlert(this.PageDialogService);
                    return;
                }
                else if (this.ApplicationStateService.IsNewMessageAvailable)
                {
                    this.ShowOpenMessagesAlert(this.PageDialogService);
                    return;
                }
            }
            this.StopsInfo = stop;
            // Refreshes the mode flag before UpdateStop reads it to choose between server and
            // cache.
            this.CheckConnectivity();
            stop.PickupArriveTime = this.ApplicationStateService.GetCurrentDateTime(true);
            // Not awaited; the method is async void and handles its own busy state and errors.
            UpdateStopAndNavigateToDeliveryScreen(StopsInfo, true);
        }

        /// <summary>
        /// Offline chosen by the driver wins; otherwise a live connection sets the flag to null
        /// (online) and no connection sets it to true.
        /// </summary>
        public void CheckConnectivity()
        {
            if (this.ApplicationStateService.IsWorkInOffline.HasValue)
            {
                if (this.ApplicationStateService.IsWorkInOffline.Value)
                {
                    this.IsConnectionAvailable = true;
                    this.ApplicationStateService.IsWorkInOffline = true;
                    return;
                }
            }
            if (ConnectivityService.IsOnline)
            {
                IsConnectionAvailable = false;
                ApplicationStateService.IsWorkInOffline = null;
                return;
            }
            IsConnectionAvailable = true;
            ApplicationStateService.IsWorkInOffline = true;
        }

        /// <summary>
        /// Persists first and then navigates; a delivered stop opens the detail page and any other
        /// status opens the pickup update page.
        /// </summary>
        private async void UpdateStopAndNavigateToDeliveryScreen(MobileStopViewModel stop,bool IsNew)
        {
            this.IsBusy = true;
            try
            {
                // UpdateStop catches its own exceptions, so navigation goes ahead even when saving
                // fails.
                await UpdateStop(Mapper.Map<MobileStop>(stop));
                NavigationParameters parameters = new NavigationParameters();
                // The next page receives the row view model itself, including the arrival time
                // just set.
                parameters.Add("stop", stop);
                if (stop.Status == (int)Utils.StopStatus.Delivered)
                {
                    await NavigationService.NavigateAsync(PageUris.StopDetailPageUri, parameters);
                }
                else {
                   
                    await NavigationService.NavigateAsync(PageUris.PickupUpdatePageUri, parameters);
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            // Runs after both success and failure, since the catch does not return.
            this.IsBusy = false;
        }
        /// <summary>
        /// In online mode (null or false) the server is tried first and a false result falls back
        /// to the cache; in offline mode the stop goes straight to the cache.
        /// </summary>
        private async Task UpdateStop(MobileStop stop)
        {
            try
            {
                if (!ApplicationStateService.IsWorkInOffline.HasValue || !ApplicationStateService.IsWorkInOffline.Value)
                {
                    if (!await StopService.UpdateStop(stop))
                    {
                        ApplicationStateService.SaveStopToCache(stop);
                    }
                }
                else
                {
                    ApplicationStateService.SaveStopToCache(stop);
                }
                // Shared state is updated after either path, so the local list reflects the change
                // even when the server did not accept it.
                ApplicationStateService.UpdateStop(stop);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        public ICommand ShowStopDetailsCommand => new DelegateCommand<MobileStopViewModel>(HandleShowStopDetailsClick);
        /// <summary>
        /// Opens the stop detail page for the tapped pickup.
        /// </summary>
        public async void HandleShowStopDetailsClick(MobileStopViewModel stop)
        {
            if (stop == null)
            {
                return;
            }
            NavigationParameters parameters = new NavigationParameters();
            parameters.Add("stop", stop);
            await NavigationService.NavigateAsync(PageUris.StopDetailPageUri, parameters);
        }

        public ICommand ShowStopExceptionCommand => new DelegateCommand<MobileStopViewModel>(ShowStopExceptionClick);
        /// <summary>
        /// Opens the exception popup for a row after the same null and unread-message checks as
        /// arrival.
        /// </summary>
        public void ShowStopExceptionClick(MobileStopViewModel stop)
        {
            try
            {
                if (stop == null)
                {
                    return;
                }
                if (!this.ApplicationStateService.SignedInDriverDetail.IsAdmin.HasValue || !this.ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
                {
                    if (this.IsNewMessageAvailable)
                    {
                        this.ShowOpenMessagesAlert(this.PageDialogService);
                        return;
                    }
                    else if (this.ApplicationStateService.IsNewMessageAvailable)
                    {
                        this.ShowOpenMessagesAlert(this.PageDialogService);
                        return;
                    }
                }
                this.IsBusy = true;
                // The new instance is replaced on the next line, so ExpStopsInfo ends up as the
                // tapped row itself.
                ExpStopsInfo = new MobileStopViewModel();
                ExpStopsInfo = stop;
                // Rebuilt on each opening so codes from an earlier opening are not kept.
                ExceptionCode = new ObservableCollection<string>();
                SelectedException = "";
                // The notes box starts with the stop's existing pickup notes, which are saved back
                // as PickupNotes.
                DeliveryNotes = ExpStopsInfo.PickupNotes;
                // When the cache has no codes, ExceptionCodesData keeps whatever it held before, at
                // first an empty list.
                if (CacheService.CacheAvailable("ExceptionCodes"))
                {
                    List<ExceptionCodes> cachedData = CacheService.GetCacheByKey<List<ExceptionCodes>>("ExceptionCodes");
                    if (cachedData != null)
                    {
                        ExceptionCodesData = new ObservableCollection<ExceptionCodes>(cachedData);
                    }
                }
                // Only type 3 codes are offered; HandleStopExceptionClick filters the same type
                // when matching the choice.
                var deliveryNotCollectedExceptions = ExceptionCodesData.Where(x => x.Type.HasValue && x.Type.Value == 3);
                //this collection is used to store exception code
                foreach (var item in deliveryNotCollectedExceptions)
                {
                    // The "code - description" format must stay identical to the one
                    // HandleStopExceptionClick compares against, or no selection will match.
                    var exceptionCodeItem = item.ExceptionCode + " - " + item.Description;
                    if (!ExceptionCode.Contains(exceptionCodeItem))
                    {
                        ExceptionCode.Add(exceptionCodeItem);
                    }
                }

                this.IsBusy = false;
                IsShowPickupExceptionPopupWindow = true;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                IsShowPickupExceptionPopupWindow = false;
                this.IsBusy = false;
            }
        }
        public ICommand ExceptionPopupCloseCommand => new DelegateCommand(HandleExceptionPopupCloseCommandClick);
        private void HandleExceptionPopupCloseCommandClick()
        {
            IsShowPickupExceptionPopupWindow = false;
            ExpStopsInfo = new MobileStopViewModel();
            this.IsBusy = false;
        }
        public ICommand StopExceptionCommand => new DelegateCommand(HandleStopExceptionClick);
        /// <summary>
        /// Saves the exception for ExpStopsInfo: validates the choice, builds the updated stop,
        /// optionally offers to go back online, saves to server or cache, then updates shared state
        /// and rebuilds the list.
        /// </summary>
        public async void HandleStopExceptionClick()
        {
            try
            {
                if (!this.ApplicationStateService.SignedInDriverDetail.IsAdmin.HasValue || !this.ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
                {
                    if (this.IsNewMessageAvailable)
                    {
                        this.ShowOpenMessagesAlert(this.PageDialogService);
                        return;
                    }
                    else if (this.ApplicationStateService.IsNewMessageAvailable)
                    {
                        this.ShowOpenMessagesAlert(this.PageDialogService);
                        return;
                    }
                }
                // An empty choice shows an alert and leaves the popup open.
                if (string.IsNullOrEmpty(SelectedException))
                {
                    await PageDialogService.DisplayAlertAsync("Alert", "Please select Exception Code", "Okay");
                    return;
                }
                ExceptionCodes selExceptionCode = null;    
                // Turns the picked display string back into its record; if two codes format the
                // same, the last one wins.
                foreach (var item in ExceptionCodesData.Where(x => x.Type.HasValue && x.Type.Value == 3)) //be careful about exception code.
                {
                    if (SelectedException == (item.ExceptionCode + " - " + item.Description))
                    {
                        selExceptionCode = item;
                    }
                }

                MobileStop stopToUpdate = Mapper.Map<MobileStop>(ExpStopsInfo);
                
                // The popup is hidden before the one-second delay so the busy indicator is what
                // the driver sees meanwhile.
                IsShowPickupExceptionPopupWindow = false;
                this.IsBusy = true;
                await Task.Delay(1000);
                // The status, notes and selected code are written to the mapped copy; ExpStopsInfo
                // itself is not changed.
                stopToUpdate.Status = (int)Utils.StopStatus.StopException;
                stopToUpdate.PickupNotes = DeliveryNotes;
                stopToUpdate.ExceptionCode = selExceptionCode.Id;
                stopToUpdate.ExceptionCodeNavigation = selExceptionCode;
                stopToUpdate.EventDateTime = this.ApplicationStateService.GetCurrentDateTime(true);
                // The sync date is stamped here, which makes PopulateList show this stop as
                // succeeded; SaveStopToCache clears it again when the stop is only queued.
                stopToUpdate.DeliverySyncDate =this.ApplicationStateService.GetCurrentDateTime(true);
                // Awaited here, unlike on navigation, so the coordinates are present before
                // saving; with no location they stay as mapped.
                ItemDeliveryGeoLocation = await GetGeoLocation();
                if (ItemDeliveryGeoLocation != null)
                {
                    stopToUpdate.DeliveryGeoLAt = (decimal)ItemDeliveryGeoLocation.Latitude;
                    stopToUpdate.DeliveryGeoLong = (decimal)ItemDeliveryGeoLocation.Longitude;
                }
                // When the driver chose offline but the network is back, a Yes answer switches to
                // online (null) before the save below.
                if (this.ApplicationStateService.IsWorkInOffline != null)
                {
                    if (this.ApplicationStateService.IsWorkInOffline.Value && this.ConnectivityService.IsOnline)
                    {
                        string strMsg = "Your connection is now available. Click 'Yes' to switch to online mode or 'No' to remain off-line for now.  If you remain Off-Line you will have to connect later to upload your stop data.";
                        if (await PageDialogService.DisplayAlertAsync("Alert", strMsg, "Yes", "No"))
                        {
                            this.ApplicationStateService.IsWorkInOffline = null;
                        }
                    }

                }
                try
                {
                    // True saves to the cache; false uploads when online and otherwise shows a
                    // notice and caches; null does the same as false.
                    if (this.ApplicationStateService.IsWorkInOffline != null)
                    {
                        if (this.ApplicationStateService.IsWorkInOffline.Value)
                        {
                            ApplicationStateService.SaveStopToCache(stopToUpdate);
                        }
                        else
                        {
                            if (!this.ConnectivityService.IsOnline)
                            {
                                await PageDialogService.DisplayAlertAsync("Notice", "You delivered this last image while in OFFLINE mode.\u00A0 Your delivery data is saved on your local device but will not upload to the server until you get an internet connection and go back ONLINE.", "Okay");
                                ApplicationStateService.SaveStopToCache(stopToUpdate);
                            }
                            else
                            {
                                // A false result from the server means it did not accept the stop,
                                // so it is queued in the cache for a later upload.
                                var result = await StopService.UpdateStop(stopToUpdate);
                                if (!result)
                                {
                                    ApplicationStateService.SaveStopToCache(stopToUpdate);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (this.ConnectivityService.IsOnline)
                        {
                            var result = await StopService.UpdateStop(stopToUpdate);
                            if (!result)
                            {
                                ApplicationStateService.SaveStopToCache(stopToUpdate);
                            }
                        }
                        else
                        {
                            await PageDialogService.DisplayAlertAsync("Notice", "You delivered this last image while in OFFLINE mode.\u00A0 Your delivery data is saved on your local device but will not upload to the server until you get an internet connection and go back ONLINE.", "Okay");
                            ApplicationStateService.SaveStopToCache(stopToUpdate);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                    ApplicationStateService.SaveStopToCache(stopToUpdate);
                }
                //save stop inforon stop
                UpdateStopInfo(stopToUpdate);
                // Not awaited; PopulateList runs on a background thread and its row additions are
                // sent to the main thread.
                Task.Run(PopulateList);
                this.IsBusy = false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
            this.IsBusy = false;
        }
        /// <summary>
        /// Replaces the stop in shared state by stop_event_id and persists a copy of the whole list
        /// under "MobileStops". An unknown id changes nothing. The lock keeps a background sync
        /// from changing the list in between.
        /// </summary>
        public void UpdateStopInfo(MobileStop mobileStop)
        {
            lock (ApplicationStateService.MobileStops)
            {
                var index = ApplicationStateService.MobileStops.FindIndex(x => x.stop_event_id == mobileStop.stop_event_id);
                if (index >= 0)
                {
                    ApplicationStateService.MobileStops[index] = mobileStop;
                    CacheService.SaveToCache("MobileStops", new List<MobileStop>(ApplicationStateService.MobileStops));
                }
            }
        }
        /// <summary>
        /// Opens driver messages and passes the current Stop under "stopmodel", a different key
        /// from the "stop" used by other pages.
        /// </summary>
        public ICommand OpenMessagesUICommand => new DelegateCommand(HandleOpenMessagesUIClick);
        public async void HandleOpenMessagesUIClick()
        {
            this.IsBusy = true;
            NavigationParameters parameters = new NavigationParameters();
            parameters.Add("stopmodel", this.Stop);
            await this.NavigationService.NavigateAsync(PageUris.DriverMessagesPagePageUri,parameters);
            this.IsBusy = false;
        }
        #endregion
    }
}
