/*
 * Drives the delivery-update screen for one stop. OnNavigatedTo maps the incoming stop into
 * display fields and into piece, pallet and exception counts, and tallies the stop's images by
 * type. Changing an exception count re-derives delivered pieces through UpdatePiecesValues. The
 * capture handlers choose an image type, list that type's images in a popup, and the photo handler
 * files new photos under that type. HandleUpdateDeliveryClick validates the input and builds a
 * delivered MobileStop. It sends the images and the stop to the server or the cache, depending on
 * offline mode and connectivity, stores the stop locally and navigates back.
 */
using AutoMapper;
using TaldeNo.Models;
using TaldeNo.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using TaldeNo.PubSubEvents;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;

namespace TaldeNo.ViewModels
{
    /// <summary>
    /// Holds the editable state of one delivery. Most properties notify through SetProperty so the
    /// page rebinds. The count setters also pass through UpdatePiecesValues, so their order of
    /// assignment matters.
    /// </summary>
    public class DeliveryUpdateViewModel : BaseViewModel
    {
        /// <summary>
        /// Open state of the side drawer. HandleToggleSideDrawerClick flips it, and every arrival
        /// at the page closes it again.
        /// </summary>
        private bool _drawerStatus;
        public bool DrawerStatus
        {
            get => _drawerStatus;
            set => SetProperty(ref _drawerStatus, value);
        }

        private string _stopName;
        public string StopName
        {
            get => _stopName;
            set => SetProperty(ref _stopName, value);
        }

        private string _driverDetails;
        public string DriverDetails
        {
            get => _driverDetails;
            set => SetProperty(ref _driverDetails, value);
        }

        private string _proDetails;
        public string PRODetails
        {
            get => _proDetails;
            set => SetProperty(ref _proDetails, value);
        }

        private string _stopCustomerFullName;
        public string StopCustomerFullName
        {
            get => _stopCustomerFullName;
            set => SetProperty(ref _stopCustomerFullName, value);
        }

        private string _receivedBy;
        public string ReceivedBy
        {
            get => _receivedBy;
            set => SetProperty(ref _receivedBy, value);
        }
        private string _deliveryNotes;
        public string DeliveryNotes
        {
            get => _deliveryNotes;
            set => SetProperty(ref _deliveryNotes, value);
        }
        private string _shipmentDescription;
        public string ShipmentDescription
        {
            get => _shipmentDescription;
            set => SetProperty(ref _shipmentDescription, value);
        }
        /// <summary>
        /// Built in OnNavigatedTo as the first 25 characters plus an ellipsis when the description
        /// is longer. Example: a 30-character text shows its first 25 characters followed by '...',
        /// while a text of exactly 25 characters is shown whole.
        /// </summary>
        private string _shipmentShortDescription;
        public string ShipmentShortDescription
        {
            get => _shipmentShortDescription;
            set => SetProperty(ref _shipmentShortDescription, value);
        }
        private string _shipmentShortNotes;
        public string ShipmentShortNotes
        {
            get => _shipmentShortNotes;
            set => SetProperty(ref _shipmentShortNotes, value);
        }
        private string _shipmentNotes;
        public string ShipmentNotes
        {
            get => _shipmentNotes;
            set => SetProperty(ref _shipmentNotes, value);
        }
        /// <summary>
        /// Both customer name properties are filled from the same ShipperName in OnNavigatedTo.
        /// </summary>
        private string _stopCustomerDisplayName;
        public string StopCustomerDisplayName
        {
            get => _stopCustomerDisplayName;
            set => SetProperty(ref _stopCustomerDisplayName, value);
        }

        /// <summary>
        /// Latest non-null device position. A lookup that returns null never overwrites it, so the
        /// delivery coordinates can come from an earlier fix.
        /// </summary>
        private Location _itemDeliveryGeoLocation;
        public Location ItemDeliveryGeoLocation
        {
            get => _itemDeliveryGeoLocation;
            set => SetProperty(ref _itemDeliveryGeoLocation, value);
        }

        /// <summary>
        /// Working copy of the stop, mapped from the navigation parameter. Photo capture appends to
        /// its MobileImages and counters, and HandleUpdateDeliveryClick maps it into the MobileStop
        /// that is saved, so captured photos travel with the delivery.
        /// </summary>
        private MobileStopViewModel _stop;
        public MobileStopViewModel Stop
        {
            get => _stop;
            set => SetProperty(ref _stop, value);
        }

        /// <summary>
        /// Two-line label of required pallets and pieces. Example: 2 pallets and 10 pieces show
        /// 'Req - Pallets : 2', then 'Pcs : 10' on the next line.
        /// </summary>
        private string _reqPcsPalletsDetails;
        public string ReqPcsPalletsDetails
        {
            get => _reqPcsPalletsDetails;
            set => SetProperty(ref _reqPcsPalletsDetails, value);
        }

        /// <summary>
        /// When true, IsValid lets delivered pieces or pallets exceed the required amounts. It also
        /// waives the check that delivered plus exception pieces equal the required pieces.
        /// </summary>
        private bool _isAllowToDeliverOver;
        public bool IsAllowToDeliverOver
        {
            get => _isAllowToDeliverOver;
            set => SetProperty(ref _isAllowToDeliverOver, value);
        }
        /// <summary>
        /// The setter acts only on a real change. It calls UpdatePiecesValues, which deliberately
        /// leaves the pieces alone for pallet changes.
        /// </summary>
        private double _actualDelPallets;
        public double ActualDelPallets
        {
            get => _actualDelPallets;
            set
            {
                if (value != _actualDelPallets)
                {
                    SetProperty(ref _actualDelPallets, value);
                    UpdatePiecesValues(nameof(ActualDelPallets));
                }
            }
        }

        /// <summary>
        /// Unlike the other counts, this setter never calls UpdatePiecesValues, so a new
        /// requirement alone does not re-derive ActualDelPcs. OnNavigatedTo therefore sets it
        /// before the exception counts, so their recompute subtracts from the new value.
        /// </summary>
        private int _reqDelPcs;
        public int ReqDelPcs
        {
            get => _reqDelPcs;
            set
            {
                SetProperty(ref _reqDelPcs, value);
            }
        }
        /// <summary>
        /// The four Exp* properties are the exception categories. Any changed value re-derives
        /// ActualDelPcs as ReqDelPcs minus the sum of all four, floored at zero.
        /// </summary>
        private double _expItemNotReceived;
        public double ExpItemNotReceived
        {
            get => _expItemNotReceived;
            set
            {
                if (value != _expItemNotReceived)
                {
                    SetProperty(ref _expItemNotReceived, value);
                    UpdatePiecesValues(nameof(ExpItemNotReceived));
                }
            }
        }
        private double _expCustRejDamage;
        public double ExpCustRejDamage
        {
            get => _expCustRejDamage;
            set
            {
                if (value != _expCustRejDamage)
                {
                    SetProperty(ref _expCustRejDamage, value);
                    UpdatePiecesValues(nameof(ExpCustRejDamage));
                }
            }
        }
        private double _expCustRejOther;
        public double ExpCustRejOther
        {
            get => _expCustRejOther;
            set
            {
                if (value != _expCustRejOther)
                {
                    SetProperty(ref _expCustRejOther, value);
                    UpdatePiecesValues(nameof(ExpCustRejOther));
                }
            }
        }
        private double _expDrvLostTransit;
        public double ExpDrvLostTransit
        {
            get => _expDrvLostTransit;
            set
            {
                if (value != _expDrvLostTransit)
                {
                    SetProperty(ref _expDrvLostTransit, value);
                    UpdatePiecesValues(nameof(ExpDrvLostTransit));
                }
            }
        }

        /// <summary>
        /// Delivered pieces, written by the user, by OnNavigatedTo or by UpdatePiecesValues. Its
        /// own change also reaches UpdatePiecesValues but is skipped there, which ends the chain.
        /// </summary>
        private double _actualDelPcs;
        public double ActualDelPcs
        {
            get => _actualDelPcs;
            set
            {
                if (value != _actualDelPcs)
                {
                    SetProperty(ref _actualDelPcs, value);
                    UpdatePiecesValues(nameof(ActualDelPcs));
                }
            }
        }

        /// <summary>
        /// Sum of the four exception counts. IsValid writes it just before comparing delivered plus
        /// exceptions with the required pieces.
        /// </summary>
        private double _exceptionPcs;
        public double ExceptionPcs
        {
            get => _exceptionPcs;
            set
            {
                if (value != _exceptionPcs)
                {
                    SetProperty(ref _exceptionPcs, value);
                }
            }
        }

        /// <summary>
        /// Visibility of the images popup. The three capture handlers open it and ClosePopupClick
        /// hides it.
        /// </summary>
        private bool _isShowImagesPopup;
        public bool IsShowImagesPopup
        {
            get => _isShowImagesPopup;
            set
            {
                if (value != _isShowImagesPopup)
                {
                    SetProperty(ref _isShowImagesPopup, value);
                }
            }
        }

        /// <summary>
        /// Counts of images that have at least one path. OnNavigatedTo rebuilds them from the
        /// stop's images, and HandlePictureCaptureClick raises them as new photos are taken.
        /// </summary>
        private int _paperworkImageCount;
        public int PaperworkImageCount
        {
            get => _paperworkImageCount;
            set => SetProperty(ref _paperworkImageCount, value);
        }
        private int _freightImageCount;
        public int FreightImageCount
        {
            get => _freightImageCount;
            set => SetProperty(ref _freightImageCount, value);
        }

        private string _imagesPopupTitle;
        public string ImagesPopupTitle
        {
            get => _imagesPopupTitle;
            set => SetProperty(ref _imagesPopupTitle, value);
        }

        /// <summary>
        /// ImagesData is the list the popup shows. Each capture handler replaces it with a fresh
        /// collection, and new photos are appended to whichever collection is current.
        /// </summary>
        public ObservableCollection<PaperWorkImageSource> PaperWorkImagesData { get => _paperWorkImagesData; set => SetProperty(ref _paperWorkImagesData, value); }
        public ObservableCollection<PaperWorkImageSource> FreightImagesData { get => _freightImagesData; set => SetProperty(ref _freightImagesData, value); }
        public ObservableCollection<PaperWorkImageSource> ImagesData { get => _imagesData; set => SetProperty(ref _imagesData, value); }

        /// <summary>
        /// A change still calls UpdatePiecesValues, which ignores this property, so the delivered
        /// pieces stay as they are.
        /// </summary>
        private double _reqDelPallets;
        public double ReqDelPallets
        {
            get => _reqDelPallets;
            set
            {
                if (value != _reqDelPallets)
                {
                    SetProperty(ref _reqDelPallets, value);
                    UpdatePiecesValues(nameof(ReqDelPallets));
                }
            }
        }

        /// <summary>
        /// Services are set once by the constructor. ApplicationStateService also carries state
        /// shared with other screens: the signed-in driver, offline mode and the new-message flag.
        /// </summary>
        public ICacheService CacheService { get; }
        public IStopService StopService { get; }
        public IApplicationStateService ApplicationStateService { get; }
        public IConnectivityService ConnectivityService { get; }
        public IGeoLocationService GeoLocationService { get; }
        public IPageDialogService PageDialogService { get; }
        public IMapper Mapper { get; }
        public IEventAggregator EventAggregator { get; }

        private ObservableCollection<PaperWorkImageSource> _paperWorkImagesData = new ObservableCollection<PaperWorkImageSource>();
        private ObservableCollection<PaperWorkImageSource> _freightImagesData = new ObservableCollection<PaperWorkImageSource>();
        private ObservableCollection<PaperWorkImageSource> _imagesData = new ObservableCollection<PaperWorkImageSource>();
#nullable enable
        /// <summary>
        /// Image type that the popup lists and that new photos are tagged with: 1 is paperwork, 2
        /// freight, 3 POD paperwork, set by the matching capture handler. Because it starts at 1, a
        /// photo taken before any popup was opened is filed as paperwork.
        /// </summary>
        private int imageType = 1;

        /// <summary>
        /// Stores the services, fills the driver labels and starts a location lookup without
        /// awaiting it, so ItemDeliveryGeoLocation is filled later when the fix arrives. Example: a
        /// driver with no manifest number shows 'Manifest : Pending'. With no signed-in driver, the
        /// number falls back to an empty string.
        /// </summary>
        public DeliveryUpdateViewModel(INavigationService navigationService, IApplicationStateService applicationStateService, ICacheService cacheService, IStopService stopService, IConnectivityService connectivityService, IGeoLocationService geoLocationService, IPageDialogService pageDialogService, IMapper mapper, IEventAggregator eventAggregator) : base(navigationService)
        {
            ApplicationStateService = applicationStateService;
            CacheService = cacheService;
            StopService = stopService;
            ConnectivityService = connectivityService;
            GeoLocationService = geoLocationService;
            PageDialogService = pageDialogService;
            EventAggregator = eventAggregator;
            Mapper = mapper;
            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;

            DriverInfo = $"{ApplicationStateService.SignedInDriverDetail?.FirstName} {ApplicationStateService.SignedInDriverDetail?.LastName}";
            DriverNumber = ApplicationStateService.SignedInDriverDetail?.DriverNumber ?? "";
            DriverManifestInfo = $"Manifest : {ApplicationStateService.SignedInDriverDetail?.ManifestNumber ?? "Pending"}";
            // Header texts start empty until OnNavigatedTo fills them from the stop.
            this.StopName = this.DriverDetails = this.PRODetails = this.StopCustomerDisplayName = this.StopCustomerFullName = string.Empty;
            GetGeoLocation();
        }

        /// <summary>
        /// Awaits one position from GeoLocationService and stores it only when it is not null. The
        /// returned value can be null even while ItemDeliveryGeoLocation still holds an older fix.
        /// </summary>
        private async Task<Location> GetGeoLocation()
        {
            var location = await this.GeoLocationService.GetLocationAsync();
            if (location != null)
            {
                this.ItemDeliveryGeoLocation = location;
            }
            return location;
        }
        /// <summary>
        /// Adds the current stop and a true IsNaviFromBack flag to the parameters of the navigation
        /// leaving this page. When OnNavigatedTo receives that flag as true, it keeps the values
        /// entered here instead of reloading them from the stop.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            var mode = parameters.GetNavigationMode();
            parameters.Add("stop", this.Stop);
            parameters.Add("IsNaviFromBack", true);
        }
        /// <summary>
        /// Runs as async void on every arrival, so nothing waits for it. It shows busy and waits
        /// one second. Then it refreshes the message subscription and connectivity state, maps the
        /// stop from the 'stop' parameter, fills the display and count fields, and recounts images.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            this.DrawerStatus = false;
            this.IsBusy = true;
            await Task.Delay(1000);
            // Not awaited, so the location arrives in the background while loading continues.
            GetGeoLocation();

            // Previous subscriptions are dropped before subscribing again. The new token is stored
            // on ApplicationStateService, where a later call can find it.
            ApplicationStateService.UnsubscribeEvents();
            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
            ApplicationStateService.NewMessageSubscriptionToken = EventAggregator.GetEvent<DriverMessagesEvent>().Subscribe(UpdateNewMessageStatus);
            // IsWorkInOffline has three states: null, false or true. A false value is reset to
            // null when connectivity checks out. Example: false and connected gives null, and the
            // label reads ONLINE. False and not connected stays false, and the label reads
            // Offline.
            if (ApplicationStateService.IsWorkInOffline.HasValue && !ApplicationStateService.IsWorkInOffline.Value)
            {
                if (ConnectivityService.CheckConnectivity())
                {
                    ApplicationStateService.IsWorkInOffline = null;
                }
            }
            // IsConnectionAvailable is true whenever IsWorkInOffline has any value, and the label
            // then reads Offline. HandleClickOnlineStatusClick branches on this label text.
            IsConnectionAvailable = ApplicationStateService.IsWorkInOffline.HasValue;
            ConnectivityStatusText = IsConnectionAvailable ? "Offline" : "ONLINE";

            // Mapper turns whatever object arrives under 'stop' into a MobileStopViewModel.
            // HandleClickOnlineStatusClick and HandleUpdateDeliveryClick map it back to
            // MobileStop.
            this.Stop = Mapper.Map<MobileStopViewModel>(parameters["stop"]);
            var IsNaviFromBack = parameters["IsNaviFromBack"] as bool?;
            this.StopName = this.Stop.StopName;
            // Example: driver number 12 with name X gives '12 - X'. With an empty or null name,
            // only '12' is shown.
            this.DriverDetails = this.Stop.DriverNumber + (!string.IsNullOrEmpty(this.Stop.DriverName) ? " - " + this.Stop.DriverName : "");
            this.PRODetails = "PRO : " + this.Stop.ProLabelNumber;
            this.StopCustomerDisplayName = this.Stop.ShipperName;
            this.StopCustomerFullName = this.Stop.ShipperName;
            // Missing required counts become 0. ReqDelPcs is assigned before any exception count,
            // so the recompute those setters trigger subtracts from the new requirement and not
            // the previous one.
            this.ReqDelPcs = Stop.ReqDelPcs ?? 0;
            this.ReqDelPallets = Stop.ReqDelPallets ?? 0;
            this.ReqPcsPalletsDetails = $"Req - Pallets : {this.ReqDelPallets}{Environment.NewLine}Pcs : {this.ReqDelPcs}" ;
            this.ShipmentDescription = Stop.ShipmentDescription;
            this.ShipmentNotes = Stop.ShipmentNotes;
            // Both short forms are cut at 25 characters plus an ellipsis. A null text stays null,
            // and shorter texts are copied as they are.
            this.ShipmentShortDescription = Stop.ShipmentDescription != null && Stop.ShipmentDescription.Length > 25 ? Stop.ShipmentDescription.Substring(0, 25) + "..." : Stop.ShipmentDescription;
            this.ShipmentShortNotes = Stop.ShipmentNotes != null && Stop.ShipmentNotes.Length > 25 ? Stop.ShipmentNotes.Substring(0, 25) + "..." : Stop.ShipmentNotes;
            // A missing or false IsNaviFromBack means a fresh arrival, so the entered values are
            // loaded from the stop. On a return, they keep whatever the user last set on this view
            // model.
            if (!IsNaviFromBack.HasValue || !IsNaviFromBack.Value)
            {
                this.ReceivedBy = this.Stop.RecievedBy;
                this.DeliveryNotes = this.Stop.DeliveryNotes;
                // A stored positive delivered count wins. Otherwise the required count is the
                // default. Example: stored null and ReqDelPcs 10 gives 10.
                this.ActualDelPcs = Stop.ActualDelPcs != null && Stop.ActualDelPcs > 0 ? Stop.ActualDelPcs.Value : this.ReqDelPcs;
                // Each exception setter that changes a count runs UpdatePiecesValues, so with any
                // exception ActualDelPcs ends up as required minus exceptions, whatever was
                // assigned just above.
                this.ExpItemNotReceived = Stop.ExpItemNotReceived ?? 0;
                this.ExpCustRejDamage = Stop.ExpCustRejDamage ?? 0;
                this.ExpCustRejOther = Stop.ExpCustRejOther ?? 0;
                this.ExpDrvLostTransit = Stop.ExpDrvLostTransit ?? 0;
                // Assigned last. The pallet setter never touches pieces, so it cannot undo the
                // piece values above. Example: stored 0 with ReqDelPallets 3 gives 3.
                this.ActualDelPallets = Stop.ActualDelPallets != null && Stop.ActualDelPallets > 0 ? Stop.ActualDelPallets.Value : this.ReqDelPallets;
            }
            // Counts are rebuilt from MobileImages on every arrival.
            this.FreightImageCount = PaperworkImageCount = PODPaperworkImageCount = 0;
            if (this.Stop.MobileImages != null && this.Stop.MobileImages.Count > 0)
            {
                foreach (var image in this.Stop.MobileImages)
                {
                    // Any type other than 1 and 3 is counted as freight, as on capture. An image
                    // counts once even if it has both a local and a server path.
                    if (image.ImageType == 1)
                    {
                        if (!string.IsNullOrEmpty(image.PathName) || !string.IsNullOrEmpty(image.ServerPathName))
                        {
                            this.PaperworkImageCount++;
                        }
                    }
                    else if (image.ImageType != 3)
                    {
                        if (!string.IsNullOrEmpty(image.PathName) || !string.IsNullOrEmpty(image.ServerPathName))
                        {
                            this.FreightImageCount++;
                        }
                    }

                    // POD images are counted per path, not per image: one image with both a local
                    // and a server path adds 2. HandleUpdateDeliveryClick only needs this count to
                    // be above zero.
                    if (image.ImageType == 3)
                    {
                        if (!string.IsNullOrEmpty(image.PathName))
                        {
                            this.PODPaperworkImageCount++;
                        }
                        if (!string.IsNullOrEmpty(image.ServerPathName))
                        {
                            this.PODPaperworkImageCount++;
                        }
                    }
                }
            }
            // Busy is cleared once all fields and counts are set.
            this.IsBusy = false;
        }

        /// <summary>
        /// Recomputes delivered pieces whenever an exception count changes: delivered
        /// = required minus the four exception counts, floored at zero. Example: ReqDelPcs 10, not
        /// received 2, damaged 1, others 0, lost 0 gives 7; exceptions of 12 against 10 required
        /// gives 0. ActualDelPcs itself is excluded so a manual edit is kept and the setter does
        /// not recurse.
        /// </summary>
        private void UpdatePiecesValues(string propertyName)
        {
            // Pallet changes also pass through here but leave the pieces, so a manual piece entry
            // is kept.
            if (propertyName != nameof(this.ActualDelPcs) && propertyName != nameof(this.ActualDelPallets) && propertyName != nameof(this.ReqDelPallets))
            {
                double reqPieces = this.ReqDelPcs;
                double exceptionPieces = this.ExpItemNotReceived + this.ExpCustRejDamage + this.ExpCustRejOther + this.ExpDrvLostTransit;
                double enteredPieces = reqPieces - exceptionPieces;
                // Negative results are clamped to zero. Writing ActualDelPcs calls back into this
                // method once with its own name, and that call only clears IsBusy.
                if (enteredPieces < 0)
                {
                    this.ActualDelPcs = 0;
                }
                else
                {
                    this.ActualDelPcs = enteredPieces;
                }
            }
            // Runs for every caller. So each count setter also clears IsBusy, including those hit
            // while OnNavigatedTo is still loading.
            this.IsBusy = false;
        }

        /// <summary>
        /// Each read of a command property builds a new DelegateCommand. The alert is not awaited,
        /// and a null or empty text shows nothing.
        /// </summary>
        public ICommand ShowFullTextCommand => new DelegateCommand<string>(HandleShowFullTextClick);
        public void HandleShowFullTextClick(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                PageDialogService.DisplayAlertAsync("Full Display", message, "Okay");
            }
        }
        public ICommand ToggleSideDrawerCommand => new DelegateCommand(HandleToggleSideDrawerClick);
        public void HandleToggleSideDrawerClick()
        {
            this.DrawerStatus = !this.DrawerStatus;
        }

        /// <summary>
        /// The label text decides the branch. ONLINE switches to offline mode at once by setting
        /// IsWorkInOffline to true. Offline does not switch back here; instead it opens the
        /// update-cache page with the stop mapped to MobileStop.
        /// </summary>
        public ICommand ClickOnlineStatusCommand => new DelegateCommand(HandleClickOnlineStatusClick);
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
                // Busy is left set during the navigation. OnNavigatedTo sets it again on return
                // and clears it when loading ends.
                IsBusy = true;
                await Task.Delay(100);
                var navigationParameters = new NavigationParameters
                {
                    { "stop", Mapper.Map<MobileStop>(this.Stop) }
                };
                await this.NavigationService.NavigateAsync(PageUris.UpdateCachePageUri, navigationParameters);
            }
        }

        public ICommand UpdateDeliveryCommand => new DelegateCommand(HandleUpdateDeliveryClick);
#nullable enable
        /// <summary>
        /// Order of steps: the message gate, validation, the POD photo rule, building the stop,
        /// images, then the stop, the local copy, and back navigation. Any error is logged and
        /// shown, and the screen stays open.
        /// </summary>
        public async void HandleUpdateDeliveryClick()
        {
            try
            {
                // Non-admins, including those with a null IsAdmin, are stopped while a new message
                // is pending in either this model's flag or the shared one. Admins pass straight
                // through. The capture handlers use the same gate.
                if (this.ApplicationStateService.SignedInDriverDetail.IsAdmin == null || !this.ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
                {
                    if (this.IsNewMessageAvailable || this.ApplicationStateService.IsNewMessageAvailable)
                    {
                        ShowOpenMessagesAlert(this.PageDialogService);
                        return;
                    }
                }
                // IsValid shows its own alert before returning false, so nothing more is needed
                // here.
                if (!IsValid())
                {
                    return;
                }

                // When the stop requires a POD photo and skipping is not chosen, at least one POD
                // path is needed, counted on arrival or added by capture. Choosing to skip instead
                // requires a reason.
                if (this.Stop.RequiresPodPhoto.HasValue && this.Stop.RequiresPodPhoto.Value && !this.IsSkipPhoto && this.PODPaperworkImageCount <= 0)
                {
                    // The alert is not awaited; the method returns at once.
                    this.PageDialogService.DisplayAlertAsync("Alert", "Required POD Paper work", "Okay");
                    return;
                }
                if (this.IsSkipPhoto && string.IsNullOrEmpty(this.SelectedPODReason))
                {
                    this.PageDialogService.DisplayAlertAsync("Alert", "Please select POD Paper work skip reason", "Okay");
                    return;
                }
                // Built from Stop, so it includes photos captured on this screen. The entered
                // values below overwrite the mapped ones.
                var stopToUpdate = this.Mapper.Map<MobileStop>(this.Stop);

                IsBusy = true;
                await Task.Delay(1000);
                // Casting to int drops any fraction. Example: 7.9 pieces are saved as 7.
                stopToUpdate.ActualDelPcs = (int)ActualDelPcs;
                stopToUpdate.ExpItemNotReceived = (int)ExpItemNotReceived;
                stopToUpdate.ExpCustRejDamage = (int)ExpCustRejDamage;
                stopToUpdate.ExpCustRejOther = (int)ExpCustRejOther;
                stopToUpdate.ExpDrvLostTransit = (int)ExpDrvLostTransit;
                stopToUpdate.ActualDelPallets = (int)ActualDelPallets;
                // The stop is marked delivered, its exception code is cleared, and it is flagged
                // as not yet updated on the server before any send is tried.
                stopToUpdate.Status = (int)Utils.StopStatus.Delivered;
                stopToUpdate.ExceptionCode = null;
                stopToUpdate.IsServerUpdated = false;

                stopToUpdate.RecievedBy = ReceivedBy;
                stopToUpdate.DeliveryNotes = DeliveryNotes;
                // A skip drops every type 3 image from what is saved, so none of them is uploaded
                // or cached below, and zeroes both POD counters. The reason goes into
                // DriversNotes; without a skip, DriversNotes is cleared.
                if (this.IsSkipPhoto && !string.IsNullOrEmpty(this.SelectedPODReason))
                {
                    stopToUpdate.DriversNotes = "POD Photo Skipped: " + this.SelectedPODReason;
                    stopToUpdate.MobileImages = stopToUpdate.MobileImages.Where(x => x.ImageType != 3).ToList();
                    stopToUpdate.PODPaperworkPhotoCount = 0;
                    stopToUpdate.PODPaperworkPhotoCountOriginal = 0;

                } else
                {
                    stopToUpdate.DriversNotes = null; ;
                }

                stopToUpdate.ShipmentDescription = this.ShipmentDescription;
                stopToUpdate.ShipmentNotes = this.ShipmentNotes;
                stopToUpdate.ArriveTime = Stop.ArriveTime;
                // Delivery, depart and sync times each come from a separate
                // GetCurrentDateTime(true) call.
                stopToUpdate.ActualDeliveryDatetime = ApplicationStateService.GetCurrentDateTime(true);
                stopToUpdate.DepartTime = ApplicationStateService.GetCurrentDateTime(true);
                stopToUpdate.DeliverySyncDate = ApplicationStateService.GetCurrentDateTime(true);
                // A fresh location is awaited here. If it is null, the earlier
                // ItemDeliveryGeoLocation is kept; with none at all the coordinates stay as
                // mapped.
                await GetGeoLocation();
                if (this.ItemDeliveryGeoLocation != null)
                {
                    stopToUpdate.DeliveryGeoLAt = (decimal)this.ItemDeliveryGeoLocation.Latitude;
                    stopToUpdate.DeliveryGeoLong = (decimal)this.ItemDeliveryGeoLocation.Longitude;
                }

                // Each image is handled on its own. In online mode with connectivity, it is
                // uploaded, and a false result or an exception sends it to the cache instead. With
                // offline mode set or no connectivity, it goes straight to the cache. One failing
                // image does not stop the rest.
                foreach (var image in stopToUpdate.MobileImages)
                {
                    try
                    {
                        if (ApplicationStateService.IsWorkInOffline == null || !ApplicationStateService.IsWorkInOffline.Value)
                        {
                            if (!ConnectivityService.IsOnline)
                            {
                                ApplicationStateService.SaveImageToCache(image);
                            }
                            else
                            {
                                var isImageSaveInServer = await StopService.UpdateImage(image);
                                if (!isImageSaveInServer)
                                {
                                    ApplicationStateService.SaveImageToCache(image);
                                }
                            }
                        }
                        else
                        {
                            ApplicationStateService.SaveImageToCache(image);
                        }
                    }
                    catch (Exception ex)
                    {
                        Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                        ApplicationStateService.SaveImageToCache(image);
                    }
                }

                try
                {
                    // The stop follows the same rule as the images. In online mode without
                    // connectivity, the driver is first told the delivery is saved only on the
                    // device, and that alert is awaited before caching.
                    if (ApplicationStateService.IsWorkInOffline == null || !ApplicationStateService.IsWorkInOffline.Value)
                    {
                        if (!ConnectivityService.IsOnline)
                        {
                            await PageDialogService.DisplayAlertAsync("Notice", "You delivered this last stop while in OFFLINE mode.\u00A0 Your delivery data is saved on your local device but will not upload to the server until you get an internet connection and go back ONLINE.", "Okay");
                            ApplicationStateService.SaveStopToCache(stopToUpdate);
                        }
                        else
                        {
                            var isUpdatedOnServer = await StopService.UpdateStop(stopToUpdate);
                            if (!isUpdatedOnServer)
                            {
                                ApplicationStateService.SaveStopToCache(stopToUpdate);
                            }
                        }
                    }
                    else
                    {
                        ApplicationStateService.SaveStopToCache(stopToUpdate);
                    }
                }
                catch (Exception ex)
                {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                    ApplicationStateService.SaveStopToCache(stopToUpdate);
                }
                // Reached after every branch above, so the local stop list gets the delivered stop
                // whether the server took it or it was cached.
                ApplicationStateService.UpdateStop(stopToUpdate);
                this.IsBusy = false;
                var routeNavParameters = new NavigationParameters();
                // The stop_event_id is passed back to the previous page under 'completestopid'.
                routeNavParameters.Add("completestopid", this.Stop.stop_event_id);
                await this.NavigationService.GoBackAsync(routeNavParameters);
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                this.IsBusy = false;
                ShowAlert("Your delivery could not be saved. Please try again");
            }
        }

        #region Private Methods
        /// <summary>
        /// Checks in a fixed order and stops at the first failure with an alert: pieces over
        /// required, pallets over required, delivered plus exceptions not equal to required, a
        /// missing Received By, then a name under 3 characters. IsAllowToDeliverOver waives the
        /// first three.
        /// </summary>
        private bool IsValid()
        {
            if (ActualDelPcs > ReqDelPcs && !IsAllowToDeliverOver)
            {
                ShowAlert("Your delivered pieces are more than the total pieces. Please click on the check box to confirm you are delivering more than the total pieces");

                return false;
            }

            if (ActualDelPallets > ReqDelPallets && !IsAllowToDeliverOver)
            {
                ShowAlert("Your delivered pallets are more than the requested pallets. Please click on the check box to confirm you are delivering more than the requested pallets");

                return false;
            }

            ExceptionPcs = ExpItemNotReceived + ExpCustRejDamage + ExpCustRejOther + ExpDrvLostTransit;

            // Example: required 10, delivered 7 and exceptions 2 sum to 9, so this fails unless
            // the over-delivery box is ticked. Delivered 8 with exceptions 2 passes.
            if ((ActualDelPcs + ExceptionPcs) != ReqDelPcs && !IsAllowToDeliverOver)
            {
                StringBuilder message = new StringBuilder();
                message.AppendLine("You have entered a total number of Delivered Pcs that is less than the Req Pcs.");
                message.AppendLine("Please add pieces to one of the other selection boxes to tell us what type of piece is missing.");
                message.AppendLine("");
                message.AppendLine("Choose a combination of:");
                message.AppendLine("Pcs Not Recieved");
                message.AppendLine("Customer Rejected(Damaged)");
                message.AppendLine("Customer Rejected (others)");
                message.AppendLine("Lost on Route");

                ShowAlert(message.ToString());
                return false;
            }

            // A name must be non-empty and at least 3 characters long, and spaces count as
            // characters.
            if (ReceivedBy == null || ReceivedBy == "")
            {
                ShowAlert("Please enter Received By Name");
                return false;
            }

            if (ReceivedBy.Length < 3)
            {
                ShowAlert("Received by name needs to be at least 3 characters long.");
                return false;
            }

            // Validation also trims notes longer than 60 characters to their first 60 before they
            // are copied into the saved stop. Example: 75 characters become 60. This only happens
            // once all checks above pass.
            if (DeliveryNotes != null && DeliveryNotes != "")
            {
                if (DeliveryNotes.Length > 60)
                {
                    DeliveryNotes = DeliveryNotes.Substring(0, 60);
                }
            }

            return true;
        }

        /// <summary>
        /// async void, so callers continue without waiting for the alert to close. Display errors
        /// are tracked and swallowed.
        /// </summary>
        private async void ShowAlert(string message)
        {
            try
            {
                await PageDialogService.DisplayAlertAsync("Alert", message, "Okay");
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, null);
            }

        }

        #endregion
        #region Close Command Handler

        /// <summary>
        /// Plain back navigation with no parameters of its own; no save step runs.
        /// </summary>
        public ICommand CloseCommand => new DelegateCommand(HandleCloseCommandClick);
        public async void HandleCloseCommandClick()
        {
            await this.NavigationService.GoBackAsync();
        }
        #endregion
        #region PaperWork Command Handler

        /// <summary>
        /// The three capture handlers differ only in imageType and title. Each applies the message
        /// gate, sets imageType for later photos, replaces ImagesData with that type's images and
        /// opens the popup.
        /// </summary>
        public ICommand PaperWorkCapture => new DelegateCommand(HandlePaperWorkCaptureClick);
        public async void HandlePaperWorkCaptureClick()
        {
            try
            {

                if (this.ApplicationStateService.SignedInDriverDetail.IsAdmin == null || !this.ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
                {
                    if (this.IsNewMessageAvailable || this.ApplicationStateService.IsNewMessageAvailable)
                    {
                        ShowOpenMessagesAlert(this.PageDialogService);
                        return;
                    }
                }
                this.IsBusy = true;
                this.imageType = 1;
                this.ImagesPopupTitle = "Paperwork Images";
                this.ImagesData = new ObservableCollection<PaperWorkImageSource>();
                if (this.Stop.MobileImages != null && this.Stop.MobileImages.Count > 0)
                {
                    foreach (var image in this.Stop.MobileImages)
                    {
                        var imageStatusColor = "";
                        // Yellow means not yet on the server (IsServerUpdated null or false).
                        // Green means on the server with ServerUpdateStatus 1. Red means on the
                        // server with any other status.
                        imageStatusColor = image.IsServerUpdated == null || !image.IsServerUpdated.Value ? "Yellow" : image.ServerUpdateStatus != null && image.ServerUpdateStatus == 1 ? "Green" : "Red";
                        if (image.ImageType == this.imageType)
                        {
                            // An image with both a local and a server path appears twice in the
                            // list, once for each path, with the same color.
                            if (!string.IsNullOrEmpty(image.PathName))
                            {
                                this.ImagesData.Add(new PaperWorkImageSource()
                                { ImagePath = string.Format("{0}", image.PathName), ImageStatusColor = imageStatusColor });
                            }

                            if (!string.IsNullOrEmpty(image.ServerPathName))
                            {
                                this.ImagesData.Add(new PaperWorkImageSource()
                                { ImagePath = string.Format("{0}", image.ServerPathName), ImageStatusColor = imageStatusColor });
                            }
                        }
                    }
                }
                this.IsShowImagesPopup = true;
                this.IsBusy = false;
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, null);
            }
        }
        #endregion
        #region Freight Command Handler

        /// <summary>
        /// Same flow with imageType 2. Only images whose type is exactly 2 are listed here.
        /// </summary>
        public ICommand FreightPictureCapture => new DelegateCommand(HandleFreightPictureCaptureClick);
        public async void HandleFreightPictureCaptureClick()
        {
            try
            {
                if (this.ApplicationStateService.SignedInDriverDetail.IsAdmin == null || !this.ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
                {
                    if (this.IsNewMessageAvailable || this.ApplicationStateService.IsNewMessageAvailable)
                    {
                        ShowOpenMessagesAlert(this.PageDialogService);
                        return;
                    }
                }
                this.IsBusy = true;
                this.imageType = 2;
                this.ImagesPopupTitle = "Freight Images";
                this.ImagesData = new ObservableCollection<PaperWorkImageSource>();
                if (this.Stop.MobileImages != null && this.Stop.MobileImages.Count > 0)
                {
                    foreach (var image in this.Stop.MobileImages)
                    {
                        var imageStatusColor = "";
                        imageStatusColor = image.IsServerUpdated == null || !image.IsServerUpdated.Value ? "Yellow" : image.ServerUpdateStatus != null && image.ServerUpdateStatus == 1 ? "Green" : "Red";
                        if (image.ImageType == this.imageType)
                        {
                            if (!string.IsNullOrEmpty(image.PathName))
                            {
                                this.ImagesData.Add(new PaperWorkImageSource()
                                { ImagePath = string.Format("{0}", image.PathName), ImageStatusColor = imageStatusColor });
                            }

                            if (!string.IsNullOrEmpty(image.ServerPathName))
                            {
                                this.ImagesData.Add(new PaperWorkImageSource()
                                { ImagePath = string.Format("{0}", image.ServerPathName), ImageStatusColor = imageStatusColor });
                            }
                        }
                    }
                }
                this.IsShowImagesPopup = true;
                this.IsBusy = false;
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, null);
            }
        }
        #endregion
        #region POD PaperWork Command Handler

        /// <summary>
        /// Same flow with imageType 3. Photos taken while this type is set raise
        /// PODPaperworkImageCount, which the POD check in HandleUpdateDeliveryClick reads.
        /// </summary>
        public ICommand PODPaperWorkCapture => new DelegateCommand(HandlePODPaperWorkCaptureClick);
        public async void HandlePODPaperWorkCaptureClick()
        {
            try
            {
                if (this.ApplicationStateService.SignedInDriverDetail.IsAdmin == null || !this.ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
                {
                    if (this.IsNewMessageAvailable || this.ApplicationStateService.IsNewMessageAvailable)
                    {
                        ShowOpenMessagesAlert(this.PageDialogService);
                        return;
                    }
                }
                this.IsBusy = true;
                this.imageType = 3;
                this.ImagesPopupTitle = "POD Paperwork Images";
                this.ImagesData = new ObservableCollection<PaperWorkImageSource>();
                if (this.Stop.MobileImages != null && this.Stop.MobileImages.Count > 0)
                {
                    foreach (var image in this.Stop.MobileImages)
                    {
                        var imageStatusColor = "";
                        imageStatusColor = image.IsServerUpdated == null || !image.IsServerUpdated.Value ? "Yellow" : image.ServerUpdateStatus != null && image.ServerUpdateStatus == 1 ? "Green" : "Red";
                        if (image.ImageType == this.imageType)
                        {
                            if (!string.IsNullOrEmpty(image.PathName))
                            {
                                this.ImagesData.Add(new PaperWorkImageSource()
                                { ImagePath = string.Format("{0}", image.PathName), ImageStatusColor = imageStatusColor });
                            }

                            if (!string.IsNullOrEmpty(image.ServerPathName))
                            {
                                this.ImagesData.Add(new PaperWorkImageSource()
                                { ImagePath = string.Format("{0}", image.ServerPathName), ImageStatusColor = imageStatusColor });
                            }
                        }
                    }
                }
                this.IsShowImagesPopup = true;
                this.IsBusy = false;
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, null);
            }
        }
        #endregion
        
        #region Popup Close Command Handler

        /// <summary>
        /// Hides the popup and clears busy. imageType is kept, so a later capture still uses the
        /// last chosen type.
        /// </summary>
        public ICommand ClosePopupCommand => new DelegateCommand(ClosePopupClick);
        public void ClosePopupClick()
        {
            IsShowImagesPopup = false;
            IsBusy = false;
        }
        #endregion
        /// <summary>
        /// Takes one photo and files it under the current imageType. Camera, storage read and
        /// storage write permissions are required. The photo is recompressed, and the list, the
        /// stop and the counters are updated together.
        /// </summary>
        public ICommand PictureCapture => new DelegateCommand(HandlePictureCaptureClick);
        public async void HandlePictureCaptureClick()
        {
            try
            {
                

                if (this.ApplicationStateService.SignedInDriverDetail.IsAdmin == null || !this.ApplicationStateService.SignedInDriverDetail.IsAdmin.Value)
                {
                    if (this.IsNewMessageAvailable || this.ApplicationStateService.IsNewMessageAvailable)
                    {
                        ShowOpenMessagesAlert(this.PageDialogService);
                        return;
                    }
                }
                var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                var storageRead = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
                var storageWrite = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

                // Permission is asked when the status is not Granted. All three must be Granted,
                // or nothing is captured.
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

                if (cameraStatus == PermissionStatus.Granted &&
                    storageRead == PermissionStatus.Granted &&
                    storageWrite == PermissionStatus.Granted)
                {

                    // The picker title is the current tick count with a .jpg suffix.
                    var options = new MediaPickerOptions()
                    {
                        Title = $"{DateTime.Now.Ticks}.jpg"
                    };

                    // A cancelled capture gives no photo.
                    var photo = await MediaPicker.Default.CapturePhotoAsync(options);
                    if (photo == null)
                    {
                        this.IsBusy = false;
                        return;
                    }
                    // The photo is re-encoded as JPEG into the cache folder at the quality from
                    // GetPictureQualityValue. It is then moved over the original file with
                    // overwrite, so photo.FullPath ends up holding the recompressed image.
                    var localFilePath = Path.Combine(FileSystem.CacheDirectory, photo.FileName);
                    using (var stream = await photo.OpenReadAsync())
                    {
                        var image = Microsoft.Maui.Graphics.Platform.PlatformImage.FromStream(stream);
                        if (image != null)
                        {
                            using (var fileStream = File.OpenWrite(localFilePath))
                            {
                                image.Save(fileStream, Microsoft.Maui.Graphics.ImageFormat.Jpeg, (float)ApplicationStateService.GetPictureQualityValue());
                                fileStream.Dispose();
                            }
                        }
                        stream.Dispose();
                    }
                    File.Move(localFilePath, photo.FullPath, true);
                    if (photo != null)
                    {
                        // Appended to the current ImagesData, the list last loaded by a capture
                        // handler, and shown Yellow as not yet uploaded.
                        this.ImagesData.Add(new PaperWorkImageSource()
                        {
                            ImageStatusColor = "Yellow",
                            ImagePath = photo.FullPath
                        });
                        if (this.Stop.MobileImages == null)
                        {
                            this.Stop.MobileImages = new List<MobileImages>();
                        }
                        // The new image is linked to the stop by Id and stop_event_id and marked
                        // not server-updated. It is then uploaded or cached when the delivery is
                        // saved.
                        this.Stop.MobileImages.Add(new MobileImages()
                        {
                            PathName = photo.FullPath,
                            StopDetailId = this.Stop.Id,
                            ImageType = imageType,
                            IsServerUpdated = false,
                            DriverNumber = this.Stop.DriverNumber,
                            StopEventId = this.Stop.stop_event_id
                        });
                        // Counting matches OnNavigatedTo: 1 is paperwork, 3 is POD, and any other
                        // type is freight. Each branch raises the stop's count, its Original count
                        // and the screen's count together.
                        if (imageType == 1)
                        {
                            this.Stop.PaperworkPhotoCount++;
                            this.Stop.PaperworkPhotoCountOriginal++;
                            this.PaperworkImageCount++;
                        }
                        else if (imageType == 3)
                        {
                            this.Stop.PODPaperworkPhotoCount++;
                            this.Stop.PODPaperworkPhotoCountOriginal++;
                            this.PODPaperworkImageCount++;

                        }
                        else
                        {
                            this.Stop.FreightPhotoCount++;
                            this.Stop.FreightPhotoCountOriginal++;
                            FreightImageCount++;
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, null);
            }
            // Clears busy on every path, including a cancelled or failed capture.
            this.IsBusy = false;
        }

        /// <summary>
        /// Opens the messages page with Stop, unmapped, under 'stopmodel'. Busy is cleared once the
        /// navigation call returns.
        /// </summary>
        public ICommand OpenMessagesUICommand => new DelegateCommand(HandleOpenMessagesUIClick);
        public async void HandleOpenMessagesUIClick()
        {
            this.IsBusy = true;
            var navigationParameters = new NavigationParameters
            {
                { "stopmodel",this.Stop },
            };

            await this.NavigationService.NavigateAsync(PageUris.DriverMessagesPagePageUri, navigationParameters);
            this.IsBusy = false;
        }
    }
}
