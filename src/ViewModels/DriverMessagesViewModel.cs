/*
 * Drives the driver messages screen: it loads the signed-in driver's message threads through the
 * application state service, marks which ones need attention, and lets the driver open a thread,
 * reply, acknowledge, start a new thread, or attach a picked or captured image. Arriving on the
 * page restores the stop, stop model and freight issue it was given, renews the
 * DriverMessagesEvent subscription so a new-message signal reloads the list, and passes those
 * objects back on leaving. DriverMessageId switches between modes: zero means the popup composes a
 * new thread, while a positive value means ShowMessageThread has loaded a thread into
 * CurrentDriverMessageItems, which the send, acknowledge and image handlers then update. After a
 * send, an acknowledgement or an image, GetDriverMessagesList rebuilds the list and writes the
 * shared new-message flag back to the state service.
 */
using AutoMapper;
using TaldeNo.Models;
using TaldeNo.PubSubEvents;
using TaldeNo.Services;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Telerik.Maui.Controls.Chat;
using System.Linq;
using Telerik.Maui.Controls.Drawer;

namespace TaldeNo.ViewModels;
/// <summary>
/// Busy, popup, chat and status members used here, such as IsBusy, DriverMessageItems, MessageText
/// and IsShowDriverMessagePopup, are not declared in this class, so they are inherited through
/// BaseViewModel.
/// </summary>
public class DriverMessagesViewModel : BaseViewModel
{
    /// <summary>
    /// Bound open state of the side drawer; it is toggled by HandleToggleSideDrawerClick and forced
    /// closed on arrival and when a new message is started.
    /// </summary>
    private bool _drawerStatus;
    /// <summary>
    /// GetDriverMessagesList replaces this collection with a new one on each reload rather than
    /// clearing it.
    /// </summary>
    private ObservableCollection<DriverMessageDetail> _driverMessagesLists = new ObservableCollection<DriverMessageDetail>();
    /// <summary>
    /// Holds the last location found by GetGeoLocation; a null lookup leaves the previous value in
    /// place.
    /// </summary>
    private Location _itemDeliveryGeoLocation;
    /// <summary>
    /// Stop, StopViewModel and UnknownFreight play no part in the messaging logic; they are taken
    /// from navigation parameters on arrival and handed back on leaving or when going to the cache
    /// update page.
    /// </summary>
    private MobileStop _stop;
    private UnknownFreightIssue _unknownFreight;
    private MobileStopViewModel _stopViewModel;


    public bool DrawerStatus
    {
        get { return _drawerStatus; }
        set
        {
            SetProperty(ref _drawerStatus, value);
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

    public MobileStop Stop
    {
        get { return _stop; }
        set
        {
            SetProperty(ref _stop, value);
        }
    }

    public UnknownFreightIssue UnknownFreightIssue
    {
        get { return _unknownFreight; }
        set
        {
            SetProperty(ref _unknownFreight, value);
        }
    }

    public MobileStopViewModel StopViewModel
    {
        get { return _stopViewModel; }
        set
        {
            SetProperty(ref _stopViewModel, value);
        }
    }

    public ObservableCollection<DriverMessageDetail> DriverMessagesLists
    {
        get => _driverMessagesLists; set
        {
            SetProperty(ref _driverMessagesLists, value);
        }
    }

    /// <summary>
    /// Services set once in the constructor; ApplicationStateService holds the signed-in driver,
    /// the offline flag and the message store that every handler below goes through.
    /// </summary>
    public ICacheService CacheService { get; }
    public IStopService StopService { get; }
    public IApplicationStateService ApplicationStateService { get; }
    public IMapper Mapper { get; }
    public IConnectivityService ConnectivityService { get; }
    public IEventAggregator EventAggregator { get; }
    public IBluetoothSerialService BluetoothSerialService { get; }
    public IGeoLocationService GeoLocationService { get; }
    public IPageDialogService PageDialogService { get; }

    /// <summary>
    /// Fills the header fields from the signed-in driver, loading it once through GetDriverDetail
    /// when the state service has none yet.
    /// </summary>
    public DriverMessagesViewModel(INavigationService navigationService, IApplicationStateService applicationStateService, IStopService stopService, ICacheService cacheService, IMapper mapper, IConnectivityService connectivityService, IEventAggregator eventAggregator, IBluetoothSerialService bluetoothSerialService, IGeoLocationService geoLocationService, IPageDialogService pageDialogService) : base(navigationService)
    {
        ApplicationStateService = applicationStateService;
        StopService = stopService;
        CacheService = cacheService;
        Mapper = mapper;
        ConnectivityService = connectivityService;
        BluetoothSerialService = bluetoothSerialService;
        GeoLocationService = geoLocationService;
        EventAggregator = eventAggregator;
        PageDialogService = pageDialogService;

        IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
        if (ApplicationStateService.SignedInDriverDetail == null)
        {
            ApplicationStateService.SignedInDriverDetail = ApplicationStateService.GetDriverDetail();
        }
        // With no driver both name parts are null and the concatenation gives a single space; the
        // number falls back to empty text and the manifest to Pending.
        DriverInfo = ApplicationStateService.SignedInDriverDetail?.FirstName + " " + ApplicationStateService.SignedInDriverDetail?.LastName;
        DriverNumber = ApplicationStateService.SignedInDriverDetail?.DriverNumber ?? "";
        DriverManifestInfo = "Manifest : " + (ApplicationStateService.SignedInDriverDetail?.ManifestNumber ?? "Pending");
        // Started without awaiting, so the constructor returns before a location arrives and
        // ItemDeliveryGeoLocation is set later if one is found.
        GetGeoLocation();
    }

    /// <summary>
    /// Asks the location service once and stores only a non-null result; the callers in this class
    /// do not use the returned task.
    /// </summary>
    private async Task<Location> GetGeoLocation()
    {
        Location location = await GeoLocationService.GetLocationAsync();
        if (location != null)
            ItemDeliveryGeoLocation = location;
        return location;
    }

    /// <summary>
    /// Leaving the page adds the current Stop, or the StopViewModel under the same stop key when
    /// there is no Stop, plus any freight issue and an IsNaviFromBack flag, for the page reached
    /// next.
    /// </summary>
    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        var navigationMode = parameters.GetNavigationMode();
        if (Stop != null)
        {
            parameters.Add("stop", Stop);
        }
        else if (StopViewModel != null)
        {
            parameters.Add("stop", StopViewModel);
        }

        if (UnknownFreightIssue != null)
        {
            parameters.Add("FreightIssue", UnknownFreightIssue);
        }
        parameters.Add("IsNaviFromBack", true);
    }

    /// <summary>
    /// Each parameter that is absent resets its property to null, so values from an earlier visit
    /// do not carry over; any exception goes to crash tracking and clears the busy state.
    /// </summary>
    public override async void OnNavigatedTo(INavigationParameters parameters)
    {
        try
        {
            if (parameters["stop"] != null)
            {
                // The as cast yields null when the stop parameter holds another type, such as the
                // MobileStopViewModel that OnNavigatedFrom can store under that key.
                Stop = parameters["stop"] as MobileStop;
            }
            else
            {
                Stop = null;
            }

            if (parameters["stopmodel"] != null)
            {
                StopViewModel = parameters["stopmodel"] as MobileStopViewModel;
            }
            else
            {
                StopViewModel = null;
            }

            UnknownFreightIssue = null;
            if (parameters["FreightIssue"] != null)
            {
                UnknownFreightIssue = parameters["FreightIssue"] as UnknownFreightIssue;
            }

            DrawerStatus = false;
            IsBusy = true;
            await Task.Delay(1000);
            GetGeoLocation();
            // Subscriptions are cleared through the state service before the token from this visit
            // is stored in NewMessageSubscriptionToken below.
            ApplicationStateService.UnsubscribeEvents();
            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
            // An offline flag of false is reset to null when connectivity is present; true stays
            // set, and false without connectivity stays false.
            if (ApplicationStateService.IsWorkInOffline.HasValue)
            {
                if (!ApplicationStateService.IsWorkInOffline.Value)
                {
                    if (ConnectivityService.CheckConnectivity())
                        ApplicationStateService.IsWorkInOffline = null;
                }
            }

            ApplicationStateService.NewMessageSubscriptionToken =
                        EventAggregator.GetEvent<DriverMessagesEvent>().Subscribe(ReloadMessagesList);
            // True whenever the offline flag holds any value, true or false, and the status text
            // shows Offline in that case; only a null flag shows ONLINE.
            IsConnectionAvailable = ApplicationStateService.IsWorkInOffline.HasValue;

            ConnectivityStatusText = IsConnectionAvailable ? "Offline" : "ONLINE";

            await GetDriverMessagesList();
            IsBusy = false;
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
            IsBusy = false;
        }
    }

    /// <summary>
    /// Fetches the messages and assigns a new empty collection before filling it. A null or empty
    /// result leaves the list empty and IsNewMessageAvailable unchanged. Errors appear in a
    /// DriverMessages Error alert.
    /// </summary>
    private async Task GetDriverMessagesList()
    {
        try
        {
            IsBusy = true;
            var messages = await ApplicationStateService.GetDriverMessages(true);
            var driverMessagesLists = new ObservableCollection<DriverMessageDetail>();
            DriverMessagesLists = driverMessagesLists;

            if (messages != null && messages.Count > 0)
            {
                // Items are added on the UI thread because the ObservableCollection is bound to
                // the view. The enclosing method does not wait for this block, so IsBusy may be
                // cleared before the list is filled. The block fills this reload's own collection,
                // so an overlapping reload cannot add the same threads twice.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    foreach (var item in messages)
                    {
                        // The time of day is dropped so that only the calendar date remains on
                        // each item.
                        item.MessageDate = item.MessageDate.Date;
                        // The reply count is taken from DriverMessageReplies before the
                        // new-message rules run.
                        item.RepliesCount = item.DriverMessageReplies.Count();
                        // A message is new when it needs a response, it is not Closed, and it
                        // came from a staff user (UserDetailId set).
                        item.IsNewMessage = item.RequiresResponse && item.StatusId != (int)DriverMessagesStatus.Closed && item.UserDetailId != null;

                        // Example: a thread started by the driver (UserDetailId null) with one
                        // reply whose ReadByDriver is null becomes new here, even when it is
                        // Closed; with every reply read it stays not new, because the
                        // acknowledgement test needs a staff sender.
                        if (!item.IsNewMessage)
                        {
                            // If Driver not replied || not acknowledged messages treat as new message
                            if (item.DriverMessageReplies.Any(x => x.ReadByDriver == null || x.ReadByDriver == false))
                            {
                                item.IsNewMessage = true;
                            }
                            else if(item.DriverAcknowledgedDatetime == null 
                                    && item.UserDetailId != null)
                            {
                                item.IsNewMessage = true;
                            }
                            else
                                item.IsNewMessage = false;
                        }
                        else
                        {
                            // The status was already checked as not Closed, so this test always
                            // passes here. Such a staff thread stays new unless every reply is
                            // read and it has been acknowledged; for example, two read replies
                            // plus an acknowledgement time give false.
                            if (item.StatusId != (int)DriverMessagesStatus.Closed)
                            {
                                item.IsNewMessage = item.DriverMessageReplies.Any(x => x.ReadByDriver == null || x.ReadByDriver == false);
                                if (!item.IsNewMessage)
                                {
                                    if(item.DriverAcknowledgedDatetime == null)
                                    {
                                        if (item.UserDetailId != null)
                                        {
                                            item.IsNewMessage = true;
                                        }
                                    }
                                }

                            }
                        }

                        driverMessagesLists.Add(item);
                    }
                    // Worked out after every item is added, then stored in the state service,
                    // which the constructor and OnNavigatedTo read back.
                    IsNewMessageAvailable = driverMessagesLists.Any(x => x.IsNewMessage);
                    ApplicationStateService.IsNewMessageAvailable = IsNewMessageAvailable;
                });
            }
            IsBusy = false;
        }
        catch (Exception exp)
        {
            IsBusy = false;
            await PageDialogService.DisplayAlertAsync("DriverMessages Error", exp.Message, "OK");
        }
        IsBusy = false;
    }

    /// <summary>
    /// Each read of a command property builds a new DelegateCommand around its handler; the same
    /// pattern holds for the other commands below.
    /// </summary>
    public ICommand CloseCommand
    {
        get
        {
            return new DelegateCommand(HandleCloseCommandClick);
        }
    }

    public async void HandleCloseCommandClick()
    {
        await NavigationService.GoBackAsync();
    }

    public ICommand ToggleSideDrawerCommand
    {
        get
        {
            return new DelegateCommand(HandleToggleSideDrawerClick);
        }
    }
    public void HandleToggleSideDrawerClick()
    {
        DrawerStatus = !DrawerStatus;
    }

    public ICommand ShowMessageDetailsCommand
    {
        get
        {
            return new DelegateCommand<DriverMessageDetail>(HandleShowMessageDetailsClick);
        }
    }

    /// <summary>
    /// Opens the popup before loading the thread; a null detail makes ShowMessageThread close it
    /// again.
    /// </summary>
    public void HandleShowMessageDetailsClick(DriverMessageDetail messageDetail)
    {
        try
        {
            IsShowDriverMessagePopup = true;
            ShowMessageThread(messageDetail);
        }
        catch
        {
            IsShowDriverMessagePopup = false;
        }
    }
    public ICommand ClickOnlineStatusCommand
    {
        get
        {
            return new DelegateCommand(HandleClickOnlineStatusClick);
        }
    }

    /// <summary>
    /// When the status reads ONLINE, this switches the app to offline work and relabels the button.
    /// Otherwise it goes to the cache update page with the current stop and freight issue and
    /// leaves IsBusy set for the page change.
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
            NavigationParameters navigationParameters = new NavigationParameters
                {
                    { "stop", Stop },
                    { "FreightIssue", UnknownFreightIssue }
                };
            await NavigationService.NavigateAsync(PageUris.UpdateCachePageUri, navigationParameters);
        }
    }

    public ICommand AttachImageCommand
    {
        get
        {
            return new DelegateCommand(AttachImage);
        }
    }

    /// <summary>
    /// Picks an image, re-encodes it, and either adds it to the open thread when DriverMessageId is
    /// above zero or starts a new thread with the typed text and the image. A new thread needs
    /// text; an open thread accepts an image on its own.
    /// </summary>
    private async void AttachImage()
    {
        try
        {
            if (DriverMessageId == 0)
            {
                if (string.IsNullOrEmpty(MessageText) || string.IsNullOrWhiteSpace(MessageText))
                {
                    await PageDialogService.DisplayAlertAsync("Alert", "Please enter message", "Okay");
                    return;
                }
            }

            var storageRead = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            var storageWrite = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

            // Any status other than Granted, such as Unknown on first use, triggers a request.
            if (storageRead != PermissionStatus.Granted)
            {
                storageRead = await Permissions
                  .RequestAsync<Permissions.StorageRead>();
            }
            if (storageWrite != PermissionStatus.Granted)
            {
                storageWrite = await Permissions
                  .RequestAsync<Permissions.StorageWrite>();
            }
            // If either permission is still not granted after the requests, the method ends
            // without telling the driver.
            if (storageRead == PermissionStatus.Granted && storageWrite == PermissionStatus.Granted)
            {
                IsBusy = true;
                // PickAsync returns null when the driver cancels, and the null check below then
                // skips the rest.
                var result = await FilePicker.PickAsync(new PickOptions { FileTypes = FilePickerFileType.Images });
                if (result is not null)
                {
                    // The re-encoded copy is first written under the picked file's name in the app
                    // cache folder.
                    string localFilePath = Path.Combine(FileSystem.CacheDirectory, result.FileName);

                    using (Stream sourceStream = await result.OpenReadAsync().ConfigureAwait(true))
                    {
                        var image = PlatformImage.FromStream(sourceStream);
                        // If the stream cannot be decoded, no cache file is written and the
                        // File.Move below throws, which shows as an AttachImage Error alert.
                        if (image is not null) using (FileStream localFileStream = File.OpenWrite(localFilePath))
                            {
                                // Saved as PNG at the quality returned by GetPictureQualityValue,
                                // cast to float for the Save call.
                                image.Save(localFileStream, ImageFormat.Png, (float)ApplicationStateService.GetPictureQualityValue());
                                localFileStream.Dispose();
                            }
                        sourceStream.Dispose();
                    }

                    // Overwrites the picked file's own path with the re-encoded copy, so the path
                    // stored and shown below points at the PNG.
                    File.Move(localFilePath, result.FullPath, true);
                    if (result is not null)
                    {
                        // A Today date header is added at most once per chat list; it is matched
                        // by its text together with the IsDateTemplate flag.
                        if (!DriverMessageItems.Any(x => x.Text == "Today" && x.IsDateTemplate == true))
                        {
                            DriverMessageItems.Add(new ChatMessage
                            {
                                Author = ToDriver,
                                Text = "Today",
                                DriverMsgDate = DateTime.UtcNow,
                                IsDateTemplate = true
                            });
                        }

                        if (DriverMessageId > 0)
                        {
                            // The bubble appears at once from the local file, before the upload
                            // finishes.
                            DriverMessageItems.Add(new ChatMessage
                            {
                                Author = FromDriver,
                                Image = ImageSource.FromFile(result.FullPath),
                                Text = null,
                            });
                            // A thread loaded without images gets an empty list here so that the
                            // new image can be recorded on it.
                            if (CurrentDriverMessageItems.DriverMessageImages == null)
                                CurrentDriverMessageItems.DriverMessageImages = new List<DriverMessageImages>();
                            // Linked to the open thread by its Id and holding the local path; this
                            // same object is added to the thread and passed to the upload.
                            var driverMessageImage = new DriverMessageImages
                            {
                                DriverMessageDetailId = CurrentDriverMessageItems.Id,
                                DriverNumber = ApplicationStateService.SignedInDriverDetail.DriverNumber,
                                PathName = result.FullPath,
                                CreatedAt = DateTime.UtcNow,
                            };
                            CurrentDriverMessageItems.DriverMessageImages.Add(driverMessageImage);
                            // Upload failures are shown inside UploadDriverMessageImageToBlob,
                            // and the list refreshes either way.
                            await UploadDriverMessageImageToBlob(driverMessageImage);
                            await GetDriverMessagesList();
                        }
                        else
                        {
                            IsShowDriverMessagePopup = false;
                            // The new thread carries the typed text, New status, local and UTC
                            // creation times and the single image, with Id and the image's
                            // DriverMessageDetailId both zero, the same value DriverMessageId uses
                            // for an unsaved thread.
                            var newMessageDetail = new DriverMessageDetail()
                            {
                                Id = 0,
                                StatusId = (int)DriverMessagesStatus.New,
                                MessageDate = ApplicationStateService.GetCurrentDateTime(),
                                Message = MessageText,
                                MessageSourceTypeId = (int)DriverMessageSource.DORVEFEN,
                                MessageTypeId = (int)DriverMessageTypes.DriverMessage,
                                DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id,
                                CreatedAtLocal = ApplicationStateService.GetCurrentDateTime(),
                                CreatedAtUtc = DateTime.UtcNow,
                                DriverMessageImages = new List<DriverMessageImages>(),
                            };
                            var driverMessageImage = new DriverMessageImages
                            {
                                DriverMessageDetailId= 0,
                                DriverNumber = ApplicationStateService.SignedInDriverDetail.DriverNumber,
                                PathName = result.FullPath,
                                CreatedAt = DateTime.UtcNow,
                            };
                            newMessageDetail.DriverMessageImages.Add(driverMessageImage);
                            await ApplicationStateService
                                .AddDriverMessage(newMessageDetail, true);
                            // Cleared before the reload, which sets and clears IsBusy again by
                            // itself.
                            IsBusy = false;
                            await GetDriverMessagesList();
                        }
                    }
                    IsBusy = false;
                }
            }
        }

        catch (Exception exp)
        {
            IsBusy = false;
            await PageDialogService.DisplayAlertAsync("AttachImage Error", exp.Message, "OK");
        }
        IsBusy = false;
    }

    public ICommand TakePhotoCommand
    {
        get
        {
            return new DelegateCommand(TakePhoto);
        }
    }

    /// <summary>
    /// Camera counterpart of AttachImage, with the same rules for new versus existing threads.
    /// A cancelled capture sends nothing; errors are shown to the driver.
    /// </summary>
    private async void TakePhoto()
    {
        try
        {
            if (DriverMessageId == 0)
            {
                if (string.IsNullOrEmpty(MessageText) || string.IsNullOrWhiteSpace(MessageText))
                {
                    await PageDialogService.DisplayAlertAsync("Alert", "Please enter message", "Okay");
                    return;
                }
            }

            // The camera and both storage permissions are checked, and each one not granted is
            // requested; all three must end up granted for the capture to run.
            var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
            var storageRead = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            var storageWrite = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

            if (storageRead != PermissionStatus.Granted)
            {
                storageRead = await Permissions
                  .RequestAsync<Permissions.StorageRead>();
            }
            if (storageWrite != PermissionStatus.Granted)
            {
                storageWrite = await Permissions
                  .RequestAsync<Permissions.StorageWrite>();
            }
            if (cameraStatus != PermissionStatus.Granted)
            {
                cameraStatus = await Permissions
                     .RequestAsync<Permissions.Camera>();
            }
            if (cameraStatus == PermissionStatus.Granted && storageRead == PermissionStatus.Granted && storageWrite == PermissionStatus.Granted)
            {
                IsBusy = true;
                // The capture title is built from the current tick count with a .jpg suffix.
                var photo = await MediaPicker.Default.CapturePhotoAsync(new MediaPickerOptions
                {
                    Title = $"{DateTime.Now.Ticks}.jpg"
                }).ConfigureAwait(true);
                // If the user cancels the capture, photo is null and nothing is stored or sent.
                if (photo is null)
                {
                    IsBusy = false;
                    return;
                }
                // As in AttachImage, the photo is re-encoded to PNG in the cache folder and then
                // moved over its own path; a photo that cannot be decoded makes the move throw
                // into the TakePhoto Error alert.
                string localFilePath = Path.Combine(FileSystem.CacheDirectory, photo.FileName);

                using (Stream sourceStream = await photo.OpenReadAsync().ConfigureAwait(true))
                {
                    var image = PlatformImage.FromStream(sourceStream);
                    if (image is not null) using (FileStream localFileStream = File.OpenWrite(localFilePath))
                        {
                            image.Save(localFileStream, ImageFormat.Png, (float)ApplicationStateService.GetPictureQualityValue());
                            localFileStream.Dispose();
                        }
                    sourceStream.Dispose();
                }

                File.Move(localFilePath, photo.FullPath, true);
                if (photo is not null)
                {
                    if (!DriverMessageItems.Any(x => x.Text == "Today" && x.IsDateTemplate == true))
                    {
                        DriverMessageItems.Add(new ChatMessage
                        {
                            Author = ToDriver,
                            Text = "Today",
                            DriverMsgDate = DateTime.UtcNow,
                            IsDateTemplate = true
                        });
                    }
                    // Same split as AttachImage: an open thread gets the photo shown and uploaded
                    // to it, otherwise a new thread is created carrying the text and the photo.
                    if (DriverMessageId > 0)
                    {
                        DriverMessageItems.Add(new ChatMessage
                        {
                            Author = FromDriver,
                            Image = ImageSource.FromFile(photo.FullPath),
                            Text = null,
                        });
                        if (CurrentDriverMessageItems.DriverMessageImages == null)
                            CurrentDriverMessageItems.DriverMessageImages = new List<DriverMessageImages>();
                        var driverMessageImage = new DriverMessageImages
                        {
                            DriverMessageDetailId = CurrentDriverMessageItems.Id,
                            DriverNumber = ApplicationStateService.SignedInDriverDetail.DriverNumber,
                            PathName = photo.FullPath,
                            CreatedAt = DateTime.UtcNow,
                        };
                        CurrentDriverMessageItems.DriverMessageImages.Add(driverMessageImage);
                        await UploadDriverMessageImageToBlob(driverMessageImage);
                        await GetDriverMessagesList();
                    }
                    else
                    {
                        IsShowDriverMessagePopup = false;
                        var newMessageDetail = new DriverMessageDetail()
                        {
                            Id = 0,
                            StatusId = (int)DriverMessagesStatus.New,
                            MessageDate = ApplicationStateService.GetCurrentDateTime(),
                            Message = MessageText,
                            MessageSourceTypeId = (int)DriverMessageSource.DORVEFEN,
                            MessageTypeId = (int)DriverMessageTypes.DriverMessage,
                            DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id,
                            CreatedAtLocal = ApplicationStateService.GetCurrentDateTime(),
                            CreatedAtUtc = DateTime.UtcNow,
                            DriverMessageImages = new List<DriverMessageImages>(),
                        };
                        var driverMessageImage = new DriverMessageImages
                        {
                            DriverMessageDetailId = 0,
                            DriverNumber = ApplicationStateService.SignedInDriverDetail.DriverNumber,
                            PathName = photo.FullPath,
                            CreatedAt = DateTime.UtcNow,
                        };
                        newMessageDetail.DriverMessageImages.Add(driverMessageImage);
                        await ApplicationStateService
                            .AddDriverMessage(newMessageDetail, true);
                        IsBusy = false;
                        await GetDriverMessagesList();
                    }
                }
            }
        }
        catch (Exception exp)
        {
            IsBusy = false;
            await PageDialogService.DisplayAlertAsync("TakePhoto Error", exp.Message, "OK");
        }
        IsBusy = false;
    }

    /// <summary>
    /// Uploads one image to the open thread; a failure is shown to the driver.
    /// </summary>
    private async Task UploadDriverMessageImageToBlob(DriverMessageImages driverMessageImage)
    {
        try
        {
            await ApplicationStateService.AddDriverMessageImage(driverMessageImage, true);
        }
        catch (Exception exp)
        {
            await PageDialogService.DisplayAlertAsync("UploadImage Error", exp.Message, "OK");
        }
    }

    /// <summary>
    /// Loads one thread into the chat popup. It sets DriverMessageId and CurrentDriverMessageItems
    /// for the send, acknowledge and image handlers, creates the two authors, and fills
    /// DriverMessageItems on the UI thread, so the method returns before the chat items exist.
    /// </summary>
    public async void ShowMessageThread(DriverMessageDetail detail)
    {
        if (detail != null)
        {
            DriverMessageId = detail.Id;
            MessageText = string.Empty;
            CurrentDriverMessageItems = detail;
            // FromDriver is the driver side and ToDriver the customer service side; date headers
            // are also given ToDriver as their author.
            FromDriver = new Author { Name = "Driver", Avatar = "user.png" };
            ToDriver = new Author { Name = "CS", Avatar = "customer_team_1.png" };

            if (IsShowDriverMessagePopup == false)
            {
                IsShowDriverMessagePopup = true;
            }

            // A fresh collection on each open, so items from a thread viewed before are dropped.
            DriverMessageItems = new ObservableCollection<ChatMessage>();

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                MessageTypeDescription = detail.MessageTypeDescription;
                // Headers are matched by their label text alone, so each day label appears at most
                // once in the chat.
                if (!DriverMessageItems.Any(x => x.Text == GetDateDetails(detail.CreatedAtUtc)))
                {
                    DriverMessageItems.Add(new ChatMessage
                    {
                        Author = ToDriver,
                        Text = GetDateDetails(detail.CreatedAtUtc),
                        DriverMsgDate = detail.CreatedAtUtc,
                        IsDateTemplate = true
                    });
                }
                // A thread with a UserDetailId was started by staff and is shown on the CS side;
                // otherwise it is shown as the driver's own message.
                if (detail.UserDetailId != null)
                {
                    DriverMessageItems.Add(new ChatMessage
                    {
                        Author = ToDriver,
                        Text = detail.Message,
                        DriverMsgDate = detail.CreatedAtUtc
                    });
                }
                else
                {
                    DriverMessageItems.Add(new ChatMessage
                    {
                        Author = FromDriver,
                        Text = detail.Message,
                        DriverMsgDate = detail.CreatedAtUtc
                    });
                }

                // Replies are copied into a new list so that adding image entries leaves
                // detail.DriverMessageReplies unchanged.
                List<DriverMessageReplies> replies = new List<DriverMessageReplies>();

                foreach (var item in detail.DriverMessageReplies)
                {
                    replies.Add(item);
                }

                // Each image becomes a reply entry without text, so the loop below draws it as a
                // picture; it counts as coming from the driver when it has no UserDetailId.
                if (detail.DriverMessageImages != null)
                {
                    foreach (var item in detail.DriverMessageImages)
                    {
                        replies.Add(new DriverMessageReplies
                        {
                            IsFromDriver = item.UserDetailId == null,
                            Message = null,
                            ServerPathName = item.ServerPathName,
                            PathName = item.PathName,
                            DriverMessageDetailId = item.DriverMessageDetailId,
                            CreatedAtUtc = item.CreatedAt,
                            UserDetailId = item.UserDetailId,
                        });
                    }
                }
                // Grouped by UTC calendar day. GroupBy keeps groups in the order their first
                // member appears, so days are not sorted against each other; only the entries
                // within a day are sorted, below.
                var replyGroups = replies.GroupBy(x => x.CreatedAtUtc.Date).ToList();

                foreach (var messageGroup in replyGroups)
                {
                    // Example: replies from yesterday and today add Yesterday and Today headers,
                    // unless a header with that label already exists, such as the one added for
                    // the original message's day.
                    if (!DriverMessageItems.Any(x => x.Text == GetDateDetails(messageGroup.First().CreatedAtUtc)))
                    {
                        DriverMessageItems.Add(new ChatMessage
                        {
                            Author = ToDriver,
                            Text = GetDateDetails(messageGroup.First().CreatedAtUtc),
                            DriverMsgDate = messageGroup.First().CreatedAtUtc,
                            IsDateTemplate = true
                        });
                    }

                    foreach (var message in messageGroup.ToList().OrderBy(x => x.CreatedAtUtc))
                    {
                        // Entries with non-blank text become text bubbles placed by IsFromDriver,
                        // where false means the CS side; blank ones go down the image path and are
                        // placed by UserDetailId.
                        if (!string.IsNullOrEmpty(message.Message) && !string.IsNullOrWhiteSpace(message.Message))
                        {
                            if (message.IsFromDriver == false)
                            {
                                DriverMessageItems.Add(new ChatMessage
                                {
                                    Author = ToDriver,
                                    Text = message.Message,
                                    DriverMsgDate = message.CreatedAtUtc
                                });
                            }
                            else
                            {
                                DriverMessageItems.Add(new ChatMessage
                                {
                                    Author = FromDriver,
                                    Text = message.Message,
                                    DriverMsgDate = message.CreatedAtUtc
                                });
                            }
                        }
                        else
                        {
                            // The server copy is used first and the local path only when no server
                            // path is set; an entry with neither adds nothing.
                            if (!string.IsNullOrEmpty(message.ServerPathName))
                            {
                                if (message.UserDetailId != null)
                                {
                                    DriverMessageItems.Add(new ChatMessage
                                    {
                                        Author = ToDriver,
                                        Image = ImageSource.FromUri(new Uri(message.ServerPathName)),
                                        Text = null,
                                        DriverMsgDate = message.CreatedAtUtc
                                    });
                                }
                                else
                                {
                                    DriverMessageItems.Add(new ChatMessage
                                    {
                                        Author = FromDriver,
                                        Image = ImageSource.FromUri(new Uri(message.ServerPathName)),
                                        Text = null,
                                        DriverMsgDate = message.CreatedAtUtc
                                    });
                                }
                            }
                            else if (!string.IsNullOrEmpty(message.PathName))
                            {
                                if (message.UserDetailId != null)
                                {
                                    DriverMessageItems.Add(new ChatMessage
                                    {
                                        Author = ToDriver,
                                        Image = ImageSource.FromFile(message.PathName),
                                        Text = null,
                                        DriverMsgDate = message.CreatedAtUtc
                                    });
                                }
                                else
                                {
                                    DriverMessageItems.Add(new ChatMessage
                                    {
                                        Author = FromDriver,
                                        Image = ImageSource.FromFile(message.PathName),
                                        Text = null,
                                        DriverMsgDate = message.CreatedAtUtc
                                    });
                                }
                            }
                        }
                    }
                }
                // The list is replaced by a new collection that holds the same items.
                DriverMessageItems = new ObservableCollection<ChatMessage>(DriverMessageItems);
                // Reply stays enabled for threads without a required response while replies are
                // unread; with none unread, a thread not yet acknowledged asks for the
                // acknowledgement.
                IsReplyEnabled = detail.RequiresResponse;
                if (IsReplyEnabled == false)
                {
                    if (CurrentDriverMessageItems.DriverMessageReplies.Any(x => x.ReadByDriver == null || x.ReadByDriver == false))
                    {
                        IsReplyEnabled = true;
                    }
                    else if (CurrentDriverMessageItems.DriverAcknowledgedDatetime == null)
                    {
                        IsAcknowledgeRequired = true;
                    }
                    else
                    {
                        IsAcknowledgeRequired = false;
                    }
                }
                else
                {
                    // A thread that requires a response never asks for an acknowledgement.
                    IsAcknowledgeRequired = false;
                }
            });
        }
        else
        {
            // With no detail the popup is closed, undoing the opening done by
            // HandleShowMessageDetailsClick.
            IsShowDriverMessagePopup = false;
        }
    }

    public ICommand MessageSendCommand
    {
        get
        {
            return new DelegateCommand(HandleMessageSendClick);
        }
    }

    /// <summary>
    /// Sends the typed text. With DriverMessageId above zero it is a reply that also records the
    /// acknowledgement time and location; otherwise it creates a new driver thread. Blank text only
    /// shows an alert.
    /// </summary>
    public async void HandleMessageSendClick()
    {
        try
        {
            if (string.IsNullOrEmpty(MessageText) || string.IsNullOrWhiteSpace(MessageText))
            {
                await PageDialogService.DisplayAlertAsync("Alert", "Please enter message", "Okay");
            }
            else
            {
                // The text is copied before any await, so later edits to MessageText do not change
                // what is sent.
                string newMessage = MessageText;
                IsBusy = true;
                IsShowDriverMessagePopup = false;
                if (DriverMessageId > 0)
                {
                    // When no location is found, every latitude and longitude field below is left
                    // null.
                    var dmLocation = await GeoLocationService.GetLocationAsync();
                    var driverMessageDetail = new DriverMessageDetail
                    {
                        Id = DriverMessageId,
                        DriverAcknowledgedDatetime = ApplicationStateService.GetCurrentDateTime(),
                        DriverAcknowledgedGeoLat = dmLocation == null ? null : (decimal?)dmLocation.Latitude,
                        DriverAcknowledgedGeoLong = dmLocation == null ? null : (decimal?)dmLocation.Longitude,
                        DriverMessageReplies = new List<DriverMessageReplies>
                            {
                                new DriverMessageReplies
                                {
                                    Message = newMessage,
                                    DriverMessageDetailId = DriverMessageId,
                                    IsFromDriver = true,
                                    ReadByDriver = true,
                                    DriverGeoLat = dmLocation == null ? null : (decimal?)dmLocation.Latitude,
                                    DriverGeoLong = dmLocation == null ? null : (decimal?)dmLocation.Longitude,
                                    CreatedAtLocal = (ApplicationStateService.GetCurrentDateTime()),
                                    CreatedAtUtc = (DateTime.UtcNow)
                                }
                            }
                    };

                    // Unread replies, those with ReadByDriver null or false, are marked read,
                    // given the location and sent along; read ones are skipped. Example: replies
                    // marked true, null and false produce an update with the new reply plus the
                    // two unread ones.
                    if (CurrentDriverMessageItems.DriverMessageReplies != null)
                    {
                        foreach (var reply in CurrentDriverMessageItems.DriverMessageReplies)
                        {
                            if (reply.ReadByDriver != null && reply.ReadByDriver == true)
                                continue;

                            reply.ReadByDriver = true;
                            reply.DriverGeoLat = dmLocation == null ? null : (decimal?)dmLocation.Latitude;
                            reply.DriverGeoLong = dmLocation == null ? null : (decimal?)dmLocation.Longitude;
                            driverMessageDetail.DriverMessageReplies.Add(reply);
                        }
                    }
                    await ApplicationStateService
                        .UpdateDriverMessageStatus(driverMessageDetail, true);

                    await GetDriverMessagesList();
                    IsBusy = false;
                }
                else
                {
                    // A new text-only thread; unlike a reply, it carries no location.
                    var newMessageDetail = new DriverMessageDetail()
                    {
                        Id = 0,
                        StatusId = (int)DriverMessagesStatus.New,
                        MessageDate = ApplicationStateService.GetCurrentDateTime(),
                        Message = newMessage,
                        MessageSourceTypeId = (int)DriverMessageSource.DORVEFEN,
                        MessageTypeId = (int)DriverMessageTypes.DriverMessage,
                        DriverDetailId = ApplicationStateService.SignedInDriverDetail.Id,
                        CreatedAtLocal = ApplicationStateService.GetCurrentDateTime(),
                        CreatedAtUtc = DateTime.UtcNow,
                    };
                    await ApplicationStateService
                        .AddDriverMessage(newMessageDetail, true);
                    await GetDriverMessagesList();
                    IsBusy = false;
                }
                // Returns to new-thread mode, so the next popup starts a fresh thread unless a
                // thread is opened.
                DriverMessageId = 0;
                IsShowDriverMessagePopup = false;
            }
        }
        catch (Exception exp)
        {
            // The popup opens again on the same thread with the typed text, so it can be sent
            // again.
            IsBusy = false;
            IsShowDriverMessagePopup = true;
            await PageDialogService.DisplayAlertAsync("MessageSend Error", exp.Message, "OK");
            return;
        }
        // Reached only on success, because the catch returns; a failed send keeps the typed text.
        MessageText = string.Empty;
    }

    public ICommand AcknowledgeCommand
    {
        get
        {
            return new DelegateCommand(HandleAcknowledgeClick);
        }
    }

    /// <summary>
    /// Closes the open thread by sending Closed status with the acknowledgement time, the location
    /// and every reply marked read, even replies read before. On failure the popup stays closed and
    /// DriverMessageId is reset, so unlike a failed send it does not reopen.
    /// </summary>
    public async void HandleAcknowledgeClick()
    {
        try
        {
            IsBusy = true;
            IsShowDriverMessagePopup = false;
            await Task.Delay(1000);
            var dmLocation = await GeoLocationService.GetLocationAsync();
            var driverMessageDetail = new DriverMessageDetail
            {
                Id = DriverMessageId,
                DriverAcknowledgedDatetime = ApplicationStateService.GetCurrentDateTime(),
                DriverAcknowledgedGeoLat = dmLocation == null ? null : (decimal?)dmLocation.Latitude,
                DriverAcknowledgedGeoLong = dmLocation == null ? null : (decimal?)dmLocation.Longitude,
                StatusId = (int)DriverMessagesStatus.Closed
            };
            if (CurrentDriverMessageItems.DriverMessageReplies != null)
            {
                foreach (var reply in CurrentDriverMessageItems.DriverMessageReplies)
                {
                    reply.ReadByDriver = true;
                    // DriverMessageReplies is not set in the initializer above, so this relies on
                    // the model creating the list itself; if it is null, the catch shows the
                    // error.
                    driverMessageDetail.DriverMessageReplies.Add(reply);
                }
            }
            await ApplicationStateService
                .UpdateDriverMessageStatus(driverMessageDetail, true);
            await GetDriverMessagesList();
            IsBusy = false;
            DriverMessageId = 0;
            IsShowDriverMessagePopup = false;
        }
        catch (Exception exp)
        {
            DriverMessageId = 0;
            IsBusy = false;
            IsShowDriverMessagePopup = false;
            await PageDialogService.DisplayAlertAsync("Acknowledge Error", exp.Message, "OK");
        }
    }

    public ICommand CloseMessageWindowCommand
    {
        get
        {
            return new DelegateCommand(HandleCloseMessageWindowClick);
        }
    }

    /// <summary>
    /// Hides the popup and returns to new-thread mode without sending anything.
    /// </summary>
    public async void HandleCloseMessageWindowClick()
    {
        try
        {
            IsShowDriverMessagePopup = false;
            DriverMessageId = 0;
        }
        catch (Exception exp)
        {
            DriverMessageId = 0;
            IsBusy = false;
            IsShowDriverMessagePopup = false;
        }
    }

    public ICommand AddMessageCommand
    {
        get
        {
            return new DelegateCommand(HandleAddMessageClick);
        }
    }

    /// <summary>
    /// Opens an empty popup in new-thread mode: with DriverMessageId at zero, send, AttachImage and
    /// TakePhoto create a thread instead of replying, and the two image handlers then require
    /// MessageText.
    /// </summary>
    public async void HandleAddMessageClick()
    {
        IsShowDriverMessagePopup = true;
        IsReplyEnabled = true;
        DrawerStatus = false;
        DriverMessageId = 0;
        MessageTypeDescription = "New Message";
        MessageText = string.Empty;
        DriverMessageItems = new ObservableCollection<ChatMessage>();
    }

    /// <summary>
    /// Labels a day for chat headers by comparing the dd/MM/yyyy text of the given date with that
    /// of the UTC now and of the day before; the date itself is not converted, and every caller
    /// here passes a UTC value.
    /// </summary>
    private string GetDateDetails(DateTime date)
    {
        string todayStr = DateTime.UtcNow.ToString("dd/MM/yyyy");
        string yesterdayStr = DateTime.UtcNow.AddDays(-1).ToString("dd/MM/yyyy");
        string messageDateStr = date.ToString("dd/MM/yyyy");

        if (messageDateStr == todayStr)
        {
            return "Today";
        }
        else if (messageDateStr == yesterdayStr)
        {
            return "Yesterday";
        }
        else
        {
            // Older days give the weekday name, then the abbreviated month and a comma, then the
            // day number without a leading zero and the four-digit year.
            return $"{date.DayOfWeek.ToString()} {date.ToString("MMM")}, {date.Day.ToString()} {date.Year.ToString()}";
        }
    }

    /// <summary>
    /// Handler for DriverMessagesEvent. A false payload does nothing; a true one waits a second,
    /// reloads the list and clears IsBusy.
    /// </summary>
    public async void ReloadMessagesList(bool isNewMessage)
    {
        if (isNewMessage)
        {
            IsBusy = true;
            await Task.Delay(1000);
            await GetDriverMessagesList();
            IsBusy = false;
        }
    }
}
