/*
 * Drives the page where a driver records a new unknown-freight issue or adds to an existing one
 * with photos, notes, a terminal, a status, and scanned pro numbers or barcodes. OnNavigatedTo
 * rebuilds the page state on each arrival. It takes the issue from the "FreightIssue" navigation
 * parameter, re-subscribes to scanner, barcode and message events with tokens stored on
 * ApplicationStateService, and loads the status list and terminals. Commands edit that one
 * UnknownFreightIssue object in place and pass it under the same "FreightIssue" key to the child
 * pages. HandleStartNewIssueClick saves it through DriverMessagesService, and a failed save is
 * queued in ApplicationStateService.UnknownFreightIssueUpdateToSend.
 */
using AutoMapper;
using CommunityToolkit.Maui.Core.Platform;
using TaldeNo.Helpers;
using TaldeNo.Models;
using TaldeNo.PubSubEvents;
using TaldeNo.Services;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Telerik.Maui.Controls;

namespace TaldeNo.ViewModels;
/// <summary>
/// The class is not partial, so members used here but not declared here come from BaseViewModel.
/// These include IsBusy, NavigationService, DriverInfo, IsConnectionAvailable,
/// ConnectivityStatusText, ShowOpenMessagesAlert and UpdateNewMessageStatus.
/// </summary>
public class FreightPaperworkIssueViewModel : BaseViewModel
{
    #region Variable 
    private bool _drawerStatus;
    private string _proDetails;
    private Location _itemDeliveryGeoLocation;
    private string _selectedBthDevice;
    private bool _isScannerConnected;
    /// <summary>
    /// Holds the text of the manual pro-number entry. HandleEntryUnfocused copies it into
    /// PRODetails.
    /// </summary>
    private string _proNumber = "";
    private int _freightImageCount;
    private bool _isShowImagesPopup;
    private string _imagesPopupTitle;
    private bool _isShowProNumberWindow;
    private bool _isUpdate;
    private bool _isCompleted;
    /// <summary>
    /// Default character count for the pro-number mask. OnNavigatedTo resets it to 9 and then
    /// overrides it from the "pu_pro_length" config setting.
    /// </summary>
    private int _proLabelLength = 9;
    /// <summary>
    /// One "a" slot per character. OnNavigatedTo rebuilds it as "a " repeated ProLabelLength times,
    /// which adds a trailing space that this default lacks.
    /// </summary>
    private string _proLabelFormat = "a a a a a a a a a";
    /// <summary>
    /// Backs ProNumberCount, the count of the issue's barcodes with BarcodeTypeId 1.
    /// </summary>
    public int _proNumberCount = 0;
    /// <summary>
    /// Backs BarcodeCount, the count of the issue's barcodes with BarcodeTypeId 2.
    /// </summary>
    public int _barcodeCount = 0;
    /// <summary>
    /// Entries shown in the images popup. HandleFreightPictureCaptureClick rebuilds the list, and
    /// HandlePictureCaptureClick appends to it.
    /// </summary>
    private ObservableCollection<PaperWorkImageSource> _imagesData = new ObservableCollection<PaperWorkImageSource>();
    private ObservableCollection<TerminalDetail> _terminals = new ObservableCollection<TerminalDetail>();
    private TerminalDetail _selectedTerminal = new TerminalDetail();
    private string _issueNotes;
    /// <summary>
    /// Starts at 1 and is set to 2 when the freight images popup opens.
    /// </summary>
    private int imageType = 1;
    private UnknownFreightIssue _unknownFreight;
    private ObservableCollection<UnknownFreightNotes> _unknownFreightNotesHistory = new ObservableCollection<UnknownFreightNotes>();
    private ObservableCollection<UnknownFreightStatusLookup> _unknownFreightStatusList = new ObservableCollection<UnknownFreightStatusLookup>();
    private UnknownFreightStatusLookup _unknownFreightStatus = new UnknownFreightStatusLookup();

    public bool DrawerStatus
    {
        get { return _drawerStatus; }
        set { SetProperty(ref _drawerStatus, value); }
    }

    public string PRODetails
    {
        get { return _proDetails; }
        set { SetProperty(ref _proDetails, value); }
    }

    public Location ItemDeliveryGeoLocation
    {
        get { return _itemDeliveryGeoLocation; }
        set { SetProperty(ref _itemDeliveryGeoLocation, value); }
    }

    public string SelectedBthDevice
    {
        get { return _selectedBthDevice; }
        set { SetProperty(ref _selectedBthDevice, value); }
    }

    public bool IsScannerConnected
    {
        get { return _isScannerConnected; }
        set { SetProperty(ref _isScannerConnected, value); }
    }

    public int FreightImageCount
    {
        get { return _freightImageCount; }
        set { SetProperty(ref _freightImageCount, value); }
    }

    public string ProNumber
    {
        get { return _proNumber; }
        set { SetProperty(ref _proNumber, value); }
    }

    public bool IsShowImagesPopup
    {
        get { return _isShowImagesPopup; }
        set
        {
            // Only a real change is passed on to SetProperty, so setting the current value does
            // nothing.
            if (value != _isShowImagesPopup)
                SetProperty(ref _isShowImagesPopup, value);
        }
    }

    public string ImagesPopupTitle
    {
        get { return _imagesPopupTitle; }
        set { SetProperty(ref _imagesPopupTitle, value); }
    }

    public bool IsShowProNumberWindow
    {
        get { return _isShowProNumberWindow; }
        set { SetProperty(ref _isShowProNumberWindow, value); }
    }

    public bool IsUpdate
    {
        get { return _isUpdate; }
        set { SetProperty(ref _isUpdate, value); }
    }

    public bool IsCompleted
    {
        get { return _isCompleted; }
        set { SetProperty(ref _isCompleted, value); }
    }

    public int ProLabelLength
    {
        get { return _proLabelLength; }
        set { SetProperty(ref _proLabelLength, value); }
    }

    public int ProNumberCount
    {
        get { return _proNumberCount; }
        set { SetProperty(ref _proNumberCount, value); }
    }
    public int BarcodeCount
    {
        get { return _barcodeCount; }
        set { SetProperty(ref _barcodeCount, value); }
    }

    public string ProLabelFormat
    {
        get { return _proLabelFormat; }
        set { SetProperty(ref _proLabelFormat, value); }
    }

    public string IssueNotes
    {
        get { return _issueNotes; }
        set { SetProperty(ref _issueNotes, value); }
    }

    public ObservableCollection<PaperWorkImageSource> ImagesData
    {
        get { return _imagesData; }
        set { SetProperty(ref _imagesData, value); }
    }

    public ObservableCollection<TerminalDetail> Terminals
    {
        get { return _terminals; }
        set { SetProperty(ref _terminals, value); }
    }

    public TerminalDetail SelectedTerminal
    {
        get { return _selectedTerminal; }
        set { SetProperty(ref _selectedTerminal, value); }
    }

    /// <summary>
    /// The issue being edited. Child pages receive this same object, so changes made on them and
    /// changes made here land on one instance.
    /// </summary>
    public UnknownFreightIssue UnknownFreightIssue
    {
        get { return _unknownFreight; }
        set { SetProperty(ref _unknownFreight, value); }
    }

    public ObservableCollection<UnknownFreightNotes> UnknownFreightNotesHistory
    {
        get { return _unknownFreightNotesHistory; }
        set { SetProperty(ref _unknownFreightNotesHistory, value); }
    }

    public ObservableCollection<UnknownFreightStatusLookup> UnknownFreightStatusList
    {
        get { return _unknownFreightStatusList; }
        set { SetProperty(ref _unknownFreightStatusList, value); }
    }

    /// <summary>
    /// The chosen status. On save, its StatusCode is written to the issue. It is null when the
    /// status list is empty or the issue's status is not in the list.
    /// </summary>
    public UnknownFreightStatusLookup UnknownFreightStatus
    {
        get { return _unknownFreightStatus; }
        set { SetProperty(ref _unknownFreightStatus, value); }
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
    public IDriverMessagesService DriverMessagesService { get; }

    #endregion


    /// <summary>
    /// Stores the injected services and fills the driver header from the signed-in driver. It then
    /// restores the scanner name from secure storage and starts a location fetch.
    /// </summary>
    public FreightPaperworkIssueViewModel(
        INavigationService navigationService,
        IApplicationStateService applicationStateService,
        ICacheService cacheService,
        IStopService stopService,
        IConnectivityService connectivityService,
        IGeoLocationService geoLocationService,
        IPageDialogService pageDialogService,
        IMapper mapper,
        IEventAggregator eventAggregator,
        IBluetoothSerialService bluetoothSerialService,
        IDriverMessagesService driverMessagesService
        ) : base(navigationService)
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
        DriverMessagesService = driverMessagesService;

        IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;

        //Assigning driver properties
        DriverInfo = ApplicationStateService.SignedInDriverDetail?.FirstName + " " + ApplicationStateService.SignedInDriverDetail?.LastName;
        DriverNumber = ApplicationStateService.SignedInDriverDetail?.DriverNumber ?? "";
        // A driver without a manifest number shows "Man : Pending".
        DriverManifestInfo = "Man : " + (ApplicationStateService.SignedInDriverDetail?.ManifestNumber ?? "Pending");
        PRODetails = IssueNotes = string.Empty;
        if (string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
        {
            // .Result blocks the constructing thread until secure storage returns. A stored name
            // is copied only when the shared state has none.
            var name = SecureStorage.GetAsync("ScannerName").Result;
            if (!string.IsNullOrEmpty(name))
            {
                ApplicationStateService.ScannerName = name;
            }
        }
        // Fire-and-forget, so the constructor does not wait. GetGeoLocation fills
        // ItemDeliveryGeoLocation whenever the lookup finishes.
        _ = GetGeoLocation();
    }

    /// <summary>
    /// Returns the location from GeoLocationService. It updates ItemDeliveryGeoLocation only when
    /// the result is non-null, so a failed lookup keeps the last known location.
    /// </summary>
    private async Task<Location> GetGeoLocation()
    {
        var location = await GeoLocationService.GetLocationAsync();
        if (location != null)
        {
            ItemDeliveryGeoLocation = location;
        }
        return location;
    }

    /// <summary>
    /// Runs on every arrival, including returns from child pages. IsBusy stays true until all the
    /// loading below finishes, after a fixed one-second pause at the start.
    /// </summary>
    public override async void OnNavigatedTo(INavigationParameters parameters)
    {
        DrawerStatus = false;
        IsBusy = true;
        await Task.Delay(1000);
        _ = GetGeoLocation();
        ProLabelLength = 9;
        ProLabelFormat = "a a a a a a a a a";
        if (ApplicationStateService.ConfigSettings.Count() > 0)
        {
            var proLength = ApplicationStateService.ConfigSettings.Where(x => x.Setting == "pu_pro_length")?.FirstOrDefault();

            if (proLength != null)
            {
                // The setting's value must be numeric text. For example, "10" makes ProLabelLength
                // 10.
                ProLabelLength = Convert.ToInt32(proLength.ValueForSetting);
            }
        }

        // For example, a length of 3 builds "a a a ".
        ProLabelFormat = "";
        for (int i = 0; i < ProLabelLength; i++)
        {
            ProLabelFormat += "a ";
        }

        // UnsubscribeEvents runs before the three subscriptions below, whose tokens are then
        // stored on the shared ApplicationStateService.
        ApplicationStateService.UnsubscribeEvents();
        IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
        //Subcribe Scanner connection state
        ApplicationStateService.ScannerConnectSubscriptionToken = EventAggregator.GetEvent<ScannerConnectionStateEvent>()
           .Subscribe(HandledScannerConnectionState);

        //Subcribe delivery barcode capture event
        ApplicationStateService.BarCodeScanSubscriptionToken = EventAggregator.GetEvent<BarCodeCaptureEvent>()
            .Subscribe(HandledDeliveryBarCodeCapture);

        //Subcribe for the new message
        ApplicationStateService.NewMessageSubscriptionToken = EventAggregator.GetEvent<DriverMessagesEvent>()
            .Subscribe(UpdateNewMessageStatus);

        // IsWorkInOffline is tri-state. Here false with connectivity present becomes null.
        if (ApplicationStateService.IsWorkInOffline == false && ConnectivityService.CheckConnectivity())
        {
            ApplicationStateService.IsWorkInOffline = null;
        }
        // IsConnectionAvailable is true whenever IsWorkInOffline holds true or false, and the text
        // then reads "Offline". Only a null value gives "ONLINE". For example, false with no
        // connectivity stays false, which leads to "Offline".
        IsConnectionAvailable = ApplicationStateService.IsWorkInOffline != null ? true : false;
        ConnectivityStatusText = IsConnectionAvailable ? "Offline" : "ONLINE";

        //Taking Paperwork Freight Issue
        UnknownFreightIssue = new UnknownFreightIssue();
        // The image count starts at zero, so it shows only the images of the issue received below.
        FreightImageCount = 0;
        // The "as" cast gives null for a missing or non-bool value, and the checks below treat
        // null the same as false.
        var isNaviFromBack = (parameters)["IsNaviFromBack"] as bool?;
        // Only a fresh arrival reloads the status list and resets the chosen status to the first
        // entry, or null if the list is empty. A return from a child page keeps the status already
        // picked.
        if (isNaviFromBack == null || isNaviFromBack == false)
        {
            UnknownFreightStatusList = new ObservableCollection<UnknownFreightStatusLookup>();
            UnknownFreightStatus = new UnknownFreightStatusLookup();
            //Getting the status list
            var statuses = await DriverMessagesService.GetUnknownFreightIssueStatus();
            if (statuses != null)
            {
                foreach (var status in statuses)
                {
                    UnknownFreightStatusList.Add(status);
                }
            }
            UnknownFreightStatus = UnknownFreightStatusList.FirstOrDefault();
        }
        if ((parameters)["FreightIssue"] != null)
        {
            // The received issue replaces the empty one created above, so its images, notes and
            // barcodes drive the counts and flags below.
            UnknownFreightIssue = (parameters)["FreightIssue"] as UnknownFreightIssue;
            if (UnknownFreightIssue.UnknownFreightImage.Count > 0)
            {
                FreightImageCount = UnknownFreightIssue.UnknownFreightImage.Count();
            }

            if (UnknownFreightIssue.UnknownFreightNotes != null)
            {
                UnknownFreightNotesHistory = new ObservableCollection<UnknownFreightNotes>(UnknownFreightIssue.UnknownFreightNotes);
            }

            if (isNaviFromBack == null || isNaviFromBack == false)
            {

                // Matches on StatusCode. An issue whose status is not in the list leaves
                // UnknownFreightStatus null, and on save the issue then keeps its own status.
                UnknownFreightStatus = UnknownFreightStatusList.Where(x => x.StatusCode == UnknownFreightIssue.Status).FirstOrDefault();
            }
        }

        // A status above zero marks the issue closed. HandlePictureCaptureClick,
        // HandleProNumberCaptureClick and HandleBarcodeCaptureClick refuse to add to a closed
        // issue.
        IsCompleted = UnknownFreightIssue.Status > 0;
        // A non-zero Id means the issue was saved before, and HandleStartNewIssueClick updates it
        // instead of creating it.
        IsUpdate = UnknownFreightIssue.Id > 0;

        // Type 1 is set by HandleProNumberCaptureClick and type 2 by HandleBarcodeCaptureClick
        // before they open the scan page.
        ProNumberCount = UnknownFreightIssue.UnknownFreightBarcode.Where(x => x.BarcodeTypeId == 1).Count();
        BarcodeCount = UnknownFreightIssue.UnknownFreightBarcode.Where(x => x.BarcodeTypeId == 2).Count();

        //Getting  delivery terminals
        var terminals = await StopService.GetTerminals(ApplicationStateService.SignedInDriverDetail.Id);
        if (terminals != null)
        {
            // A return from a child page finds the terminals already listed.
            foreach (var terminal in terminals.Where(x => !Terminals.Any(t => t.Id == x.Id)))
            {
                Terminals.Add(terminal);
            }
            // Only a fresh arrival selects the issue's terminal. After a return from a child page,
            // the driver's earlier choice stays. A terminal Id not in the list selects null.
            if (isNaviFromBack == null || isNaviFromBack == false)
            {
                if (UnknownFreightIssue.TerminalLocatedId != null)
                {
                    SelectedTerminal = Terminals.Where(x => x.Id == UnknownFreightIssue.TerminalLocatedId.Value).FirstOrDefault();
                }
            }
        }

        // Reconnects the remembered scanner on every arrival. HandledScannerConnectionState later
        // reports the result.
        if (!string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
        {
            SelectedBthDevice = ApplicationStateService.ScannerName;
            ConnectBluetoothDevice();
        }

        //Checking the barcapter and getting delivery data
        var barcode = (parameters)["Barcode"] as string;
        // A scan list takes precedence over a single "Barcode" parameter. Each entry goes through
        // the same handler as a live scan, so only the first numeric entry fills an empty
        // PRODetails. For example, ["123", "abc", "456"] sets "123", raises one alert for "abc"
        // and ignores "456".
        if ((parameters)["UniqueScansList"] != null)
        {
            foreach (var barcodeItem in (parameters)["UniqueScansList"] as List<string>)
            {
                HandledDeliveryBarCodeCapture(barcodeItem);
            }
        }
        else if (!string.IsNullOrEmpty(barcode))
        {
            HandledDeliveryBarCodeCapture(barcode);
        }
        IsBusy = false;
    }

    /// <summary>
    /// Does nothing when no device is selected. Otherwise it hands the device name to
    /// BluetoothSerialService.Start.
    /// </summary>
    private void ConnectBluetoothDevice()
    {
        if (!string.IsNullOrWhiteSpace(SelectedBthDevice))
        {
            BluetoothSerialService.Start(SelectedBthDevice);
        }
    }

    /// <summary>
    /// Clears the busy state that HandleScannerConnectionClick sets. A blank status leaves the
    /// connection flags as they were. Any other text counts as disconnected unless it reads
    /// "connected" in any letter case.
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

    /// <summary>
    /// Handles both live scanner events and barcodes passed in navigation parameters. A scan fills
    /// PRODetails only when it is empty or "UNASSIGNED", so the first valid scan wins.
    /// </summary>
    private async void HandledDeliveryBarCodeCapture(string proNumber)
    {
        try
        {
            if (string.IsNullOrEmpty(proNumber))
            {
                // Alerts are posted to the main thread so this handler works from whichever thread
                // raises the scan event. A failure to show the alert is dropped.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        await PageDialogService.DisplayAlertAsync("Alert", "The barcode you scanned is not a valid Pro Number.  Please scan Pro Number or enter one manually", "Okay");
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            else
            {
                // Int64.TryParse accepts an optional sign and surrounding spaces, and normalises
                // the digits. For example, "000123" becomes "123". Letters, or more digits than a
                // long can hold, fail and raise the alert below.
                if (Int64.TryParse(proNumber, out long parsedProNumber))
                {
                    if (string.IsNullOrEmpty(PRODetails) || PRODetails == "UNASSIGNED")
                    {
                        PRODetails = parsedProNumber.ToString();
                    }
                }
                else
                {
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            await PageDialogService.DisplayAlertAsync("Alert", "The barcode you scanned is not a valid Pro Number. Please scan a Pro Number or enter one manually", "Okay");
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    #region Commands 

    public ICommand ClickOnlineStatusCommand
    {
        get { return new DelegateCommand(HandleClickOnlineStatusClick); }
    }

    /// <summary>
    /// Works as a toggle. "ONLINE" switches to offline mode locally. Any other text opens the
    /// update-cache page with the current issue.
    /// </summary>
    public async void HandleClickOnlineStatusClick()
    {
        if (ConnectivityStatusText == "ONLINE")
        {
            // Setting IsWorkInOffline to true and IsConnectionAvailable to true gives "Offline",
            // the same mapping OnNavigatedTo uses.
            ApplicationStateService.IsWorkInOffline = true;
            this.IsConnectionAvailable = true;
            ConnectivityStatusText = IsConnectionAvailable ? "Offline" : "ONLINE";
        }
        else // if offline, navigate to update cache screen
        {
            IsBusy = true;
            await Task.Delay(100);
            var param = new NavigationParameters
            {
                { "FreightIssue", UnknownFreightIssue }
            };
            await NavigationService.NavigateAsync(PageUris.UpdateCachePageUri, param);
        }
    }

    public ICommand ToggleSideDrawerCommand
    {
        get { return new DelegateCommand(HandleToggleSideDrawerClick); }
    }

    public void HandleToggleSideDrawerClick()
    {
        DrawerStatus = DrawerStatus ? false : true;
    }

    public ICommand CloseCommand
    {
        get { return new DelegateCommand(HandleCloseCommandClick); }
    }

    public async void HandleCloseCommandClick()
    {
        await NavigationService.GoBackAsync();
    }

    public ICommand FreightPictureCapture
    {
        get { return new DelegateCommand(HandleFreightPictureCaptureClick); }
    }

    /// <summary>
    /// Rebuilds the popup gallery from the issue's images each time, so earlier entries are
    /// replaced. Images added since the last save remain, because they are stored on the issue.
    /// </summary>
    public async void HandleFreightPictureCaptureClick()
    {
        try
        {
            // A null IsAdmin counts as not admin. Non-admin drivers with an unread message are
            // sent to ShowOpenMessagesAlert, and the action stops.
            if (ApplicationStateService.SignedInDriverDetail.IsAdmin == null || ApplicationStateService.SignedInDriverDetail.IsAdmin == false)
            {
                if (IsNewMessageAvailable || ApplicationStateService.IsNewMessageAvailable)
                {
                    ShowOpenMessagesAlert(PageDialogService);
                    return;
                }
            }
            IsBusy = true;
            imageType = 2;
            ImagesPopupTitle = "Freight Images";
            ImagesData = new ObservableCollection<PaperWorkImageSource>();
            if (UnknownFreightIssue.UnknownFreightImage != null && UnknownFreightIssue.UnknownFreightImage.Count > 0)
            {
                foreach (var freightImage in UnknownFreightIssue.UnknownFreightImage)
                {
                    // Images already on the issue get an empty color, while images captured on
                    // this page are marked "Yellow".
                    string statusColor = "";
                    // An image with both a local path and a server path shows up as two gallery
                    // entries.
                    if (!string.IsNullOrEmpty(freightImage.PathName))
                    {
                        ImagesData.Add(new PaperWorkImageSource { ImageSource = ImageSource.FromFile(freightImage.PathName), ImagePath = freightImage.PathName, ImageStatusColor = statusColor });
                    }
                    if (!string.IsNullOrEmpty(freightImage.ServerPathName))
                    {
                        // The server path must be an absolute URI for new Uri to accept it.
                        ImagesData.Add(new PaperWorkImageSource { ImageSource = ImageSource.FromUri(new Uri(freightImage.ServerPathName)), ImagePath = freightImage.ServerPathName, ImageStatusColor = statusColor });
                    }
                }
            }
            IsShowImagesPopup = true;
            IsBusy = false;
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    public ICommand ClosePopupCommand
    {
        get { return new DelegateCommand(ClosePopupClick); }
    }

    public void ClosePopupClick()
    {
        IsShowImagesPopup = false;
        IsBusy = false;
    }

    public ICommand PictureCapture
    {
        get { return new DelegateCommand(HandlePictureCaptureClick); }
    }

    /// <summary>
    /// The order is the closed-issue check, then the unread-message gate, then permissions, then
    /// capture. A refused permission of any of the three kinds ends the action without a message.
    /// </summary>
    public async void HandlePictureCaptureClick()
    {
        try
        {
            if (IsCompleted)
            {
                ShowAlert("This issue is closed. You cannot add new images");
                return;
            }

            if (ApplicationStateService.SignedInDriverDetail.IsAdmin == null || ApplicationStateService.SignedInDriverDetail.IsAdmin == false)
            {
                if (IsNewMessageAvailable || ApplicationStateService.IsNewMessageAvailable)
                {
                    ShowOpenMessagesAlert(PageDialogService);
                    return;
                }
            }

            var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
            var storageRead = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            var storageWrite = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            // checked camera permission 

            if (storageRead != PermissionStatus.Granted)
            {
                storageRead = await Permissions.RequestAsync<Permissions.StorageRead>();
            }
            if (storageWrite != PermissionStatus.Granted)
            {
                storageWrite = await Permissions.RequestAsync<Permissions.StorageWrite>();
            }

            if (cameraStatus != PermissionStatus.Granted)
            {
                cameraStatus = await Permissions.RequestAsync<Permissions.Camera>();
            }
            if (cameraStatus == PermissionStatus.Granted && storageRead == PermissionStatus.Granted && storageWrite == PermissionStatus.Granted)
            {
                // The title is the current tick count with ".jpg".
                MediaPickerOptions option = new MediaPickerOptions
                {
                    Title = $"{DateTime.Now.Ticks}.jpg"
                };
                var photo = await MediaPicker.Default.CapturePhotoAsync(option);
                // A cancelled capture gives no photo.
                if (photo == null)
                {
                    IsBusy = false;
                    return;
                }

                // The photo is decoded, re-encoded as PNG at the configured picture quality into
                // the cache directory, and then moved over the original file. The overwrite flag
                // replaces the captured file, so photo.FullPath afterwards holds the re-encoded
                // image.
                string localFilePath = Path.Combine(FileSystem.CacheDirectory, photo.FileName);
                using (var sourceStream = await photo.OpenReadAsync())
                {
                    var image = Microsoft.Maui.Graphics.Platform.PlatformImage.FromStream(sourceStream);
                    if (image != null)
                    {
                        using (FileStream newLocalFileStream = System.IO.File.OpenWrite(localFilePath))
                        {
                            image.Save(newLocalFileStream, Microsoft.Maui.Graphics.ImageFormat.Png, (float)ApplicationStateService.GetPictureQualityValue());
                            newLocalFileStream.Dispose();
                        }
                    }
                    sourceStream.Dispose();
                }

                System.IO.File.Move(localFilePath, photo.FullPath, true);
                if (photo != null)
                {
                    string statusColor = "Yellow";
                    ImagesData.Add(new PaperWorkImageSource { ImageStatusColor = statusColor, ImagePath = photo.FullPath, ImageSource = ImageSource.FromFile(photo.FullPath) });
                    if (UnknownFreightIssue.UnknownFreightImage == null)
                    {
                        UnknownFreightIssue.UnknownFreightImage = new List<UnknownFreightImage>();
                    }
                    // IssueId is 0 for an issue not yet saved. The driver number is recorded for
                    // each image.
                    this.UnknownFreightIssue.UnknownFreightImage.Add(new UnknownFreightImage { PathName = photo.FullPath, IssueId = UnknownFreightIssue.Id, DriverNumber = ApplicationStateService.SignedInDriverDetail.DriverNumber });
                    FreightImageCount += 1;
                }
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
        // Reached after a capture, a cancel-free success, a refused permission or a caught error.
        // The closed-issue and message gates return earlier but never set IsBusy.
        IsBusy = false;
    }

    /// <summary>
    /// async void, so callers continue without waiting for the alert to close. Errors from the
    /// dialog go to crash tracking.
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

    public ICommand EntryUnfocused
    {
        get { return new DelegateCommand(HandleEntryUnfocused); }
    }

    /// <summary>
    /// A non-empty manual entry always overwrites PRODetails and closes the window, unlike scans,
    /// which only fill an empty or "UNASSIGNED" value. An empty entry shows an alert and leaves the
    /// window open.
    /// </summary>
    private void HandleEntryUnfocused()
    {
        try
        {
            if (string.IsNullOrEmpty(ProNumber))
            {
                ShowAlert("A valid manual Pro Number requires. Please update and resubmit.");
            }
            else
            {
                PRODetails = ProNumber;
                IsShowProNumberWindow = false;
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
            Crashes.TrackError(ex);
        }
    }

    public ICommand CloseWindowCommand
    {
        get { return new DelegateCommand(HandleCloseWindowClick); }
    }

    public void HandleCloseWindowClick()
    {
        IsShowProNumberWindow = false;
    }

    public ICommand OpenWindowCommand
    {
        get { return new DelegateCommand<View>(HandleOpenWindowClick); }
    }

    /// <summary>
    /// Opens the pro-number window, waits 100 ms, then clears the masked entry and ProNumber. It
    /// then puts the cursor at the start of the inner text box with a numeric keyboard.
    /// </summary>
    public async void HandleOpenWindowClick(View radMaskEntry)
    {
        try
        {
            IsShowProNumberWindow = true;
            await Task.Delay(100);
            // A view that is not a RadTextMaskedEntry makes entry null. The next line then throws,
            // and the outer catch records the error.
            var entry = radMaskEntry as RadTextMaskedEntry;
            entry.ClearValue(RadTextMaskedEntry.ValueProperty);
            entry.Value = null;
            // Setting null before "" makes SetProperty see a change even when ProNumber was
            // already empty, so bindings are notified both times.
            ProNumber = null;
            ProNumber = "";
            // Focus and keyboard failures are dropped here so they do not reach crash tracking.
            // The cleared values above still stand.
            try
            {
                var innerEntry = ChildrenOfType<RadEntry>(entry).FirstOrDefault();
                if (innerEntry != null)
                {
                    innerEntry.Keyboard = Keyboard.Numeric;
                    innerEntry.Focus();
                    // Runs after the current UI work. It resets the cursor, asks for the soft
                    // keyboard without waiting, and returns focus to the masked entry.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        innerEntry.CursorPosition = 0;
                        innerEntry.ShowKeyboardAsync();
                        entry.Focus();
                    });
                }
            }
            catch (Exception)
            {

            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    public ICommand ScanningWithCameraCommand
    {
        get { return new DelegateCommand(HandleScanningWithCameraClick); }
    }

    /// <summary>
    /// NavigateAsync is not awaited, so IsBusy is cleared as soon as navigation starts. The scanner
    /// page receives the issue under "FreightIssue".
    /// </summary>
    private void HandleScanningWithCameraClick()
    {
        IsBusy = true;
        IsShowProNumberWindow = false;
        var param = new NavigationParameters
        {
            { "FreightIssue", UnknownFreightIssue }
        };
        NavigationService.NavigateAsync(PageUris.CameraScannerPageUri, param);
        IsBusy = false;
    }

    public ICommand ClearProNumberCommand
    {
        get { return new DelegateCommand<View>(HandleClearProNumberClick); }
    }

    /// <summary>
    /// Same reset as HandleOpenWindowClick except that the window's visibility is left unchanged.
    /// </summary>
    public async void HandleClearProNumberClick(View radMaskEntry)
    {
        try
        {
            var entry = radMaskEntry as RadTextMaskedEntry;
            entry.ClearValue(RadTextMaskedEntry.ValueProperty);
            entry.Value = null;
            ProNumber = null;
            ProNumber = "";
            try
            {
                var innerEntry = ChildrenOfType<RadEntry>(entry).FirstOrDefault();
                if (innerEntry != null)
                {
                    innerEntry.Keyboard = Keyboard.Numeric;
                    innerEntry.Focus();
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        innerEntry.CursorPosition = 0;
                        innerEntry.ShowKeyboardAsync();
                        entry.Focus();
                    });
                }
            }
            catch (Exception)
            {

            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    /// <summary>
    /// Depth-first search that yields the view itself first if it matches, then descends through
    /// Layout children. For example, for a Layout holding a RadEntry, the Layout is checked, then
    /// the RadEntry is yielded. Views that are not a Layout are not entered.
    /// </summary>
    private static IEnumerable<T> ChildrenOfType<T>(IView view) where T : IView
    {
        if (view is T t) yield return t;
        if (view is Layout layout)
        {
            foreach (IView child in layout.Children)
                foreach (T foundChild in ChildrenOfType<T>(child))
                    yield return foundChild;
        }
    }

    /// <summary>
    /// Returns true when every character is the mask placeholder '_'. For example, "___" gives true
    /// and "1__" gives false. An empty string also gives true.
    /// </summary>
    private static bool IsMaskEmpty(string text)
    {
        foreach (var t in text)
        {
            if (t != '_')
            {
                return false;
            }
        }

        return true;
    }

    public ICommand ScannerConnectionCommand
    {
        get { return new DelegateCommand(HandleScannerConnectionClick); }
    }
    /// <summary>
    /// With no remembered scanner, it shows an alert without awaiting it and stops. Otherwise it
    /// sets IsBusy and starts the connection, and HandledScannerConnectionState clears the busy
    /// state when the service reports back.
    /// </summary>
    public void HandleScannerConnectionClick()
    {
        if (string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
        {
            PageDialogService.DisplayAlertAsync("Alert", "Please Connect the Scanner", "Okay");
            return;
        }
        if (!string.IsNullOrWhiteSpace(ApplicationStateService.ScannerName))
        {
            SelectedBthDevice = ApplicationStateService.ScannerName;
            IsBusy = true;
            ConnectBluetoothDevice();
        }
    }

    public ICommand OpenMessagesUICommand
    {
        get { return new DelegateCommand(HandleOpenMessagesUIClick); }
    }

    /// <summary>
    /// The messages page receives the current issue under the same "FreightIssue" key that
    /// OnNavigatedTo reads.
    /// </summary>
    public async void HandleOpenMessagesUIClick()
    {
        IsBusy = true;
        var param = new NavigationParameters
        {
            { "FreightIssue", UnknownFreightIssue }
        };
        await NavigationService.NavigateAsync(PageUris.DriverMessagesPagePageUri, param);
        IsBusy = false;
    }

    public ICommand SettingsCommand
    {
        get { return new DelegateCommand(HandleSettingsClick); }
    }

    /// <summary>
    /// NavigateAsync is not awaited, so IsBusy is cleared right after navigation starts, following
    /// the one-second pause.
    /// </summary>
    public async void HandleSettingsClick()
    {
        try
        {
            DrawerStatus = false;
            IsBusy = true;
            await Task.Delay(1000);
            var param = new NavigationParameters
            {
                { "FreightIssue", UnknownFreightIssue }
            };
            NavigationService.NavigateAsync(PageUris.DiagnosticsPagePageUri, param);
            IsBusy = false;
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    public ICommand StartNewIssueCommand
    {
        get { return new DelegateCommand(HandleStartNewIssueClick); }
    }

    /// <summary>
    /// Checks run in this order: terminal, then at least one image, then notes. Each failed check
    /// stops with an alert. An Id of 0 creates the issue, and any other Id adds a note to the
    /// existing one. In both paths a failed save is queued in UnknownFreightIssueUpdateToSend, and
    /// the page then returns to the root.
    /// </summary>
    public async void HandleStartNewIssueClick()
    {
        try
        {
            // A SelectedTerminal with Id 0, such as the empty one set at construction, counts as
            // no terminal.
            if (SelectedTerminal == null || SelectedTerminal.Id == 0)
            {
                await PageDialogService.DisplayAlertAsync("Alert", "Please select terminal", "Okay");
                return;
            }
            if (UnknownFreightIssue.UnknownFreightImage == null || UnknownFreightIssue.UnknownFreightImage.Count() == 0)
            {
                await PageDialogService.DisplayAlertAsync("Alert", "Please capture images", "Okay");
                return;
            }
            // The notes must contain at least one non-whitespace character. For example, "  "
            // falls through to the "Please enter issue" alert.
            if (!string.IsNullOrEmpty(IssueNotes) && !string.IsNullOrWhiteSpace(IssueNotes))
            {
                IsBusy = true;
                if (UnknownFreightIssue.Id == 0) // Create New Issue
                {
                    UnknownFreightIssue.TerminalLocatedId = SelectedTerminal.Id;
                    UnknownFreightIssue.DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id;
                    UnknownFreightIssue.CreatedAt = DateTime.UtcNow;
                    // With no status chosen (none listed, or the issue's own not in the list) the issue
                    // keeps its own status.
                    UnknownFreightIssue.Status = UnknownFreightStatus?.StatusCode ?? UnknownFreightIssue.Status;
                    // The new issue's note list is replaced with a single note whose IssueId is 0,
                    // because the issue has no Id yet.
                    UnknownFreightIssue.UnknownFreightNotes = new List<UnknownFreightNotes> {
                        new UnknownFreightNotes(){
                            NoteText = IssueNotes, IssueId = 0, DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id, CreatedAt = DateTime.UtcNow
                        }
                    };
                    var addedIssue = await DriverMessagesService.AddUnknownFreightIssue(UnknownFreightIssue, true);
                    // A returned Id of 0 means the create did not reach the server, so the issue
                    // is queued for a later send.
                    if (addedIssue.Id == 0)
                    {
                        ApplicationStateService.UnknownFreightIssueUpdateToSend.Add(UnknownFreightIssue);
                    }
                    IsBusy = false;
                }
                else // Update Existing Issue
                {
                    // Adds the new note to any existing ones. An issue received without a note
                    // list gets a new list holding just this note.
                    if (UnknownFreightIssue.UnknownFreightNotes == null)
                    {
                        UnknownFreightIssue.UnknownFreightNotes = new List<UnknownFreightNotes> {
                        new UnknownFreightNotes(){
                            NoteText = IssueNotes, IssueId = UnknownFreightIssue.Id, DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id, CreatedAt = DateTime.UtcNow
                        }
                    };
                    }
                    else
                    {
                        UnknownFreightIssue.UnknownFreightNotes.Add(new UnknownFreightNotes
                        {
                            NoteText = IssueNotes,
                            IssueId = UnknownFreightIssue.Id,
                            DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id,
                            CreatedAt = DateTime.UtcNow
                        });
                    }
                    UnknownFreightIssue.TerminalLocatedId = SelectedTerminal.Id;
                    UnknownFreightIssue.Status = UnknownFreightStatus?.StatusCode ?? UnknownFreightIssue.Status;
                    var updatedIssue = await DriverMessagesService.UpdateUnknownFreightIssueStatus(UnknownFreightIssue, true);
                    // A null result counts as a failed update, and the issue is queued in the same
                    // list as failed creates.
                    if (updatedIssue == null)
                    {
                        ApplicationStateService.UnknownFreightIssueUpdateToSend.Add(UnknownFreightIssue);
                    }
                    IsBusy = false;
                }
                await NavigationService.GoBackToRootAsync();
            }
            else
            {
                await PageDialogService.DisplayAlertAsync("Alert", "Please enter issue", "Okay");
            }
            IsBusy = false;
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
            // A save error keeps the page open and the typed notes, and tells the driver to retry.
            IsBusy = false;
            ShowAlert("The issue could not be saved. Please try again");
            return;
        }
        // Notes are cleared after a save or after the missing-notes alert. The early returns for
        // terminal and images and an error skip this, so typed notes survive those alerts.
        IssueNotes = string.Empty;
    }

    public ICommand ProNumberCaptureCommand
    {
        get { return new DelegateCommand(HandleProNumberCaptureClick); }
    }

    /// <summary>
    /// Refused on closed issues. Otherwise it marks the issue for pro-number capture and opens the
    /// scan page with the same issue object.
    /// </summary>
    public async void HandleProNumberCaptureClick()
    {
        try
        {
            if (IsCompleted)
            {
                ShowAlert("This issue is closed. You cannot add pronumbers");
                return;
            }

            DrawerStatus = false;
            IsBusy = true;
            await Task.Delay(1000);
            // BarcodeTypes 1 matches the BarcodeTypeId 1 that OnNavigatedTo counts into
            // ProNumberCount.
            UnknownFreightIssue.BarcodeTypes = 1;
            var param = new NavigationParameters
            {
                { "FreightIssue", UnknownFreightIssue }
            };
            await NavigationService.NavigateAsync(PageUris.AddFrightScanPageUri, param);
            IsBusy = false;
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    public ICommand BarcodeCaptureCommand
    {
        get { return new DelegateCommand(HandleBarcodeCaptureClick); }
    }

    /// <summary>
    /// Same flow as HandleProNumberCaptureClick, but it marks the issue for general barcode
    /// capture.
    /// </summary>
    public async void HandleBarcodeCaptureClick()
    {
        try
        {
            if (IsCompleted)
            {
                ShowAlert("This issue is closed. You cannot add barcodes");
                return;
            }

            DrawerStatus = false;
            IsBusy = true;
            await Task.Delay(1000);
            // BarcodeTypes 2 matches the BarcodeTypeId 2 that OnNavigatedTo counts into
            // BarcodeCount.
            UnknownFreightIssue.BarcodeTypes = 2;
            var param = new NavigationParameters
            {
                { "FreightIssue", UnknownFreightIssue }
            };
            await NavigationService.NavigateAsync(PageUris.AddFrightScanPageUri, param);
            IsBusy = false;
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }

    #endregion
}
