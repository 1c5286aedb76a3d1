/*
 * Holds the bindable state that the app's page view models share: header text such as driver,
 * manifest, version and connectivity, the usable screen size, a timestamp for the info popup, and
 * flags and data for the image popup, driver messages and POD capture. Each property stores its
 * value through Prism's SetProperty, so a change notification is raised only when the new value
 * differs from the stored one. The constructor computes the version text, the screen size and the
 * timestamp once, and derived view models pass in the navigation service and override the empty
 * navigation hooks. The popup handlers and the time zone helpers only read and write these
 * properties.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TaldeNo.Models;
using TaldeNo.Resources.Constants;
using TaldeNo.Services;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Plugin.Maui.Audio;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Telerik.Maui.Controls.Chat;

namespace TaldeNo.ViewModels;

public abstract class BaseViewModel : BindableBase, INavigatedAware
{
    private string _title;
    private string _lastSyncDatetime;
    private string _lastSyncDatetimeTextColor;
    private string _driverInfo;
    private string _driverManifestInfo;
    private string _driverNumber;
    private bool _isConnectionAvailable;
    private string _connectivityStatusText;
    private bool _isBusy;
    /// <summary>
    /// This is only the starting value, because the constructor overwrites it with the version that
    /// VersionTracking reports, keeping the same "V:" prefix.
    /// </summary>
    private string _versionString = "V:" + AppInfo.VersionString;
    private double _deviceWidth;
    private double _deviceHeight;
    private string _systemDateTime;
    private bool _isShowImageInfoPopup;
    private string _imageSourcePath;
    private bool _isShowDriverMessagePopup;
    private bool _isReplyEnabled;
    private bool _isAcknowledgeRequired;
    private Author _fromDriver;
    private Author _toDriver;
    private ObservableCollection<ChatMessage> _driverMessageItems;
    private DriverMessageDetail _currentDriverMessageItems;
    private int _driverMessageId;
    private string _messageTypeDescription;
    /// <summary>
    /// Starts as an empty string rather than null, so anything bound to MessageText reads an empty
    /// string until a value is assigned.
    /// </summary>
    private string _messageText = string.Empty;
    private bool _isNewMessageAvailable;
    public string _selectedPODReason;
    private bool _isSkipPhoto;
    private int _podPaperworkImageCount;

    /// <summary>
    /// Page Title
    /// </summary>
    public virtual string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>
    /// Last Sync Date
    /// </summary>
    public string LastSyncDatetime
    {
        get => _lastSyncDatetime;
        set => SetProperty(ref _lastSyncDatetime, value);
    }

    /// <summary>
    /// Last sync date text color(Phase-2)
    /// </summary>
    public string LastSyncDatetimeTextColor
    {
        get => _lastSyncDatetimeTextColor;
        set => SetProperty(ref _lastSyncDatetimeTextColor, value);
    }

    /// <summary>
    /// Driver info
    /// </summary>
    public string DriverInfo
    {
        get => _driverInfo;
        set => SetProperty(ref _driverInfo, value);
    }

    /// <summary>
    /// Driver Manifest info
    /// </summary>
    public string DriverManifestInfo
    {
        get => _driverManifestInfo;
        set => SetProperty(ref _driverManifestInfo, value);
    }

    /// <summary>
    /// Driver Number
    /// </summary>
    public string DriverNumber
    {
        get => _driverNumber;
        set => SetProperty(ref _driverNumber, value);
    }

    /// <summary>
    /// IsConnection availablity
    /// </summary>
    public bool IsConnectionAvailable
    {
        get => _isConnectionAvailable;
        set => SetProperty(ref _isConnectionAvailable, value);
    }

    /// <summary>
    /// Connectivity status text
    /// </summary>
    public string ConnectivityStatusText
    {
        get => _connectivityStatusText;
        set => SetProperty(ref _connectivityStatusText, value);
    }

    /// <summary>
    /// Busy information
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    /// <summary>
    /// Application Version
    /// </summary>
    public string VersionString
    {
        get => _versionString;
        set => SetProperty(ref _versionString, value);
    }

    /// <summary>
    /// Device Width
    /// </summary>
    public double DeviceWidth
    {
        get => _deviceWidth;
        set => SetProperty(ref _deviceWidth, value);
    }

    /// <summary>
    /// Deivce height
    /// </summary>
    public double DeviceHeight
    {
        get => _deviceHeight;
        set => SetProperty(ref _deviceHeight, value);
    }

    /// <summary>
    /// System Date and time, display on info popup
    /// </summary>
    public string SystemDateTime
    {
        get => _systemDateTime;
        set => SetProperty(ref _systemDateTime, value);
    }

    /// <summary>
    /// Is Show Image Info Popup
    /// </summary>
    public bool IsShowImageInfoPopup
    {
        get => _isShowImageInfoPopup;
        set => SetProperty(ref _isShowImageInfoPopup, value);
    }

    /// <summary>
    /// Image Source URL
    /// </summary>
    public string ImageSourcePath
    {
        get => _imageSourcePath;
        set => SetProperty(ref _imageSourcePath, value);
    }


    /// <summary>
    /// Is Show Driver Message Popup
    /// </summary>
    public bool IsShowDriverMessagePopup
    {
        get => _isShowDriverMessagePopup;
        set => SetProperty(ref _isShowDriverMessagePopup, value);
    }

    /// <summary>
    /// Is Reply Enabled
    /// </summary>
    public bool IsReplyEnabled
    {
        get => _isReplyEnabled;
        set => SetProperty(ref _isReplyEnabled, value);
    }

    /// <summary>
    /// Is Acknowledge Required
    /// </summary>
    public bool IsAcknowledgeRequired
    {
        get => _isAcknowledgeRequired;
        set => SetProperty(ref _isAcknowledgeRequired, value);
    }

    /// <summary>
    /// From Driver
    /// </summary>
    public Author FromDriver
    {
        get => _fromDriver;
        set => SetProperty(ref _fromDriver, value);
    }

    /// <summary>
    /// To Driver
    /// </summary>
    public Author ToDriver
    {
        get => _toDriver;
        set => SetProperty(ref _toDriver, value);
    }

    /// <summary>
    /// Driver Message
    /// </summary>
    public ObservableCollection<ChatMessage> DriverMessageItems
    {
        get => _driverMessageItems;
        set => SetProperty(ref _driverMessageItems, value);
    }

    /// <summary>
    /// Driver Message
    /// </summary>
    public DriverMessageDetail CurrentDriverMessageItems
    {
        get => _currentDriverMessageItems;
        set => SetProperty(ref _currentDriverMessageItems, value);
    }

    /// <summary>
    /// Driver Message Id
    /// </summary>
    public int DriverMessageId
    {
        get => _driverMessageId;
        set => SetProperty(ref _driverMessageId, value);
    }

    /// <summary>
    /// Driver Message Types
    /// </summary>
    public string MessageTypeDescription
    {
        get => _messageTypeDescription;
        set => SetProperty(ref _messageTypeDescription, value);
    }

    /// <summary>
    /// Message Text
    /// </summary>
    public string MessageText
    {
        get => _messageText;
        set => SetProperty(ref _messageText, value);
    }


    /// <summary>
    /// New message availability
    /// To bottom shine animation
    /// </summary>
    public bool IsNewMessageAvailable
    {
        get => _isNewMessageAvailable;
        set => SetProperty(ref _isNewMessageAvailable, value);
    }

    /// <summary>
    /// POD Reason Text
    /// </summary>
    public string SelectedPODReason
    {
        get => _selectedPODReason;
        set => SetProperty(ref _selectedPODReason, value);
    }

    /// <summary>
    /// Is Skip Photo
    /// </summary>
    public bool IsSkipPhoto
    {
        get => _isSkipPhoto;
        set => SetProperty(ref _isSkipPhoto, value);
    }
    /// <summary>
    /// POD Paperwork Capture Limit Count
    /// </summary>
    public int PODPaperworkImageCount
    {
        get => _podPaperworkImageCount;
        set => SetProperty(ref _podPaperworkImageCount, value);
    }


    #region -- Navigation service

    /// <summary>
    /// Gets the navigation service.
    /// </summary>
    /// <value>The navigation service.</value>
    protected INavigationService NavigationService { get; }

    #endregion

    /// <summary>
    /// CloseImageInfoPopupCommand method
    /// </summary>
    /// <returns></returns>
    public ICommand CloseImageInfoPopupCommand => new DelegateCommand(HandleCloseImageInfoPopupClick);

    /// <summary>
    /// HandleCloseImageInfoPopupClick method
    /// </summary>
    public void HandleCloseImageInfoPopupClick()
    {
        // The path is cleared first, so the popup is hidden with no image source left set for the
        // next time it opens.
        ImageSourcePath = null;
        IsShowImageInfoPopup = false;
    }

    /// <summary>
    /// OpenImageInfoPopupCommand method
    /// </summary>
    public ICommand OpenImageInfoPopupCommand => new DelegateCommand<string>(HandleOpenImageInfoPopupClick);

    /// <summary>
    /// HandleOpenImageInfoPopupClick method
    /// </summary>
    public void HandleOpenImageInfoPopupClick(string imagePath)
    {
        // The path is set before the flag, so the popup already has its source at the moment it
        // becomes visible.
        ImageSourcePath = imagePath;
        IsShowImageInfoPopup = true;
    }

    /// <summary>
    /// UpdateNewMessageStatus method
    /// Background image status change
    /// </summary>
    public void UpdateNewMessageStatus(bool isNewMessage)
    {
        // Only this view model's copy of the flag changes here, and nothing in this method passes
        // the value on to any other object.
        IsNewMessageAvailable = isNewMessage;
    }
    
    /// <summary>
    /// Alert to respond to open messages
    /// </summary>
    /// <param name="pageDialogService"></param>
    public async void ShowOpenMessagesAlert(IPageDialogService pageDialogService)
    {
        // The method is async void, so callers cannot await it and carry on before the driver
        // dismisses the alert.
        await pageDialogService.DisplayAlertAsync("Alert", "Please respond to open message requests before continuing", "Okay");
    }

    /// <summary>
    /// Runs once per instance, so the screen size and the timestamp describe the moment this view
    /// model was created and nothing here refreshes them later. The timestamp is the current local
    /// time in "MM/dd/yyyy HH:mm" form, followed by a space and the short zone label from
    /// TimeZoneAbbr.
    /// </summary>
    protected BaseViewModel(INavigationService navigationService)
    {
        NavigationService = navigationService;

        // Display Screen Width and Height
        VersionString = $"V:{VersionTracking.CurrentVersion}";
        // MainDisplayInfo reports pixels, and dividing by Density gives device-independent units.
        // For example, 1080 px at density 2.625 gives about 411.4, and subtracting 20 leaves
        // 391.4. The height is divided the same way and then reduced by 120.
        DisplayInfo mainDisplayInfo = DeviceDisplay.Current.MainDisplayInfo;
        DeviceWidth = mainDisplayInfo.Width / mainDisplayInfo.Density;
        DeviceWidth = DeviceWidth - 20;
        DeviceHeight = mainDisplayInfo.Height / mainDisplayInfo.Density;
        DeviceHeight = DeviceHeight - 120;

        // System Date and Time
        SystemDateTime = DateTime.Now.ToString("MM/dd/yyyy" + " HH:mm") + " " + TimeZoneAbbr(TimeZoneInfo.Local);
    }
    /// <summary>
    /// Empty default, so subclasses override only the navigation events they need and a call to
    /// base does nothing.
    /// </summary>
    public virtual void OnNavigatedFrom(INavigationParameters parameters)
    {

    }

    /// <summary>
    /// Empty default that Prism calls when this view model's page becomes the active page; derived
    /// view models read their navigation parameters in their overrides.
    /// </summary>
    public virtual void OnNavigatedTo(INavigationParameters parameters)
    {

    }

    /// <summary>
    /// Reads TimeZoneInfo.Local directly and takes its daylight name when daylight saving is in
    /// effect at this moment, otherwise its standard name.
    /// </summary>
    private string TimeZoneAbbr(TimeZoneInfo zone)
    {
        string zoneName = TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now) ? TimeZoneInfo.Local.DaylightName : TimeZoneInfo.Local.StandardName;

        // An empty name falls back to the standard name of the older TimeZone API. If that is also
        // empty, the empty value goes on to CapitalLetters, which returns it unchanged.
        if (string.IsNullOrEmpty(zoneName))
        {
            zoneName = TimeZone.CurrentTimeZone.StandardName;
        }

        // A name exactly three characters long is treated as already short, so "UTC" is returned
        // as it is. Any longer name is cut down to its capitals, so "Pacific Standard Time"
        // becomes "PST".
        if (!string.IsNullOrEmpty(zoneName) && zoneName.Length == 3)
        {
            return zoneName;
        }
        return CapitalLetters(zoneName);
    }

    /// <summary>
    /// Keeps only the uppercase characters, in their original order; every other character maps to
    /// null, which Transform drops. "Central European Summer Time" gives "CEST", and a name with no
    /// capitals gives an empty string.
    /// </summary>
    private string CapitalLetters(string str)
    {
        return Transform(str,
            c => char.IsUpper(c) ? c.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
    }

    /// <summary>
    /// Null, empty or whitespace-only input is returned unchanged. Otherwise each character is
    /// mapped, null results are removed, and the remaining pieces are joined with no separator.
    /// </summary>
    private string Transform(string src, Func<char, string> transformation)
    {
        if (string.IsNullOrWhiteSpace(src))
        {
            return src;
        }

        var resultList = src.Select(transformation)
                .Where(res => res != null)
                .AsEnumerable()
                .ToList();
        return string.Join("", resultList);
    }

}
