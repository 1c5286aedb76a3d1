/*
 * Drives a camera barcode scanning page for one stop. It receives the stop, the expected items and
 * related data as navigation parameters, checks each detected code against the expected item
 * barcodes, and reports the results back when the driver leaves. Detections arrive through
 * ScanningCommand, which pauses scanning, sorts each code into accepted or unexpected, plays the
 * matching sound, updates the counters and status text, and keeps a two-entry list of recent scans
 * for display. Accepted codes are collected once each in UniqueScanCodeList and unexpected ones in
 * BadScanCodeList. GoBackCommand returns both lists, together with the stop, the freight issue and
 * the last accepted code, to the previous page.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TaldeNo.Models;
using TaldeNo.Resources.Constants;
using TaldeNo.Services;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.Maui.Audio;
using Prism.Commands;
using Prism.Navigation;
using ZXing.Net.Maui;

namespace TaldeNo.ViewModels;

public class CameraScannerViewModel : BaseViewModel
{
    private bool _isTorchOn;
    private bool _isScanning;
    private int _expectedPieceCount;
    private int _expectedScanned;
    private int _unexpectedScanned;
    private int _totalScanned;
    private int _expected;
    private string _scanStatusDesc;
    private MobileStop _stop;
    private UnknownFreightIssue _unknownFreight;
    private ObservableCollection<BarCodeResult> _barCodeData;
    /// <summary>
    /// Accepted codes, each stored only once; its Count drives the number shown in the status text.
    /// </summary>
    private List<string>? _uniqueScanCodeList = new();
    /// <summary>
    /// Unexpected codes. Unlike the accepted list, a code that is read repeatedly is appended each
    /// time it is read.
    /// </summary>
    private List<string> _badScanCodeList = new();
    private bool? _isFromPickup;
    private bool _drawerStatus;
    /// <summary>
    /// Expected items used for matching. The list starts empty, and while it is empty every
    /// detected code is accepted.
    /// </summary>
    private List<ItemDetail>? _itemDetail = new();
    /// <summary>
    /// Full item list, used only for the total in the status text and for Expected.
    /// </summary>
    private List<ItemDetail>? _totItemDetail = new();
    private bool _isStopServerUpdate;
    /// <summary>
    /// _barCode holds the code currently being processed, rejected ones included. _matchedBarcode,
    /// exposed as Barcode, keeps only the last accepted code and is the value GoBackCommand
    /// returns.
    /// </summary>
    private string _barCode;
    private string _matchedBarcode;

    public bool IsTorchOn { get => _isTorchOn; set => SetProperty(ref _isTorchOn, value); }
    public bool IsScanning { get => _isScanning; set => SetProperty(ref _isScanning, value); }

    public int ExpectedPieceCount { get => _expectedPieceCount; set => SetProperty(ref _expectedPieceCount, value); }
    public int ExpectedScanned { get => _expectedScanned; set => SetProperty(ref _expectedScanned, value); }
    public int UnexpectedScanned { get => _unexpectedScanned; set => SetProperty(ref _unexpectedScanned, value); }
    public int TotalScanned { get => _totalScanned; set => SetProperty(ref _totalScanned, value); }
    public int Expected { get => _expected; set => SetProperty(ref _expected, value); }
    public string ScanStatusDesc { get => _scanStatusDesc; set => SetProperty(ref _scanStatusDesc, value); }

    public MobileStop Stop { get => _stop; set => SetProperty(ref _stop, value); }
    public UnknownFreightIssue UnknownFreightIssue { get => _unknownFreight; set => SetProperty(ref _unknownFreight, value); }
    public List<string>? UniqueScanCodeList { get => _uniqueScanCodeList; set => SetProperty(ref _uniqueScanCodeList, value); }
    public List<string>? BadScanCodeList { get => _badScanCodeList; set => SetProperty(ref _badScanCodeList, value); }
    public List<ItemDetail>? ItemDetail { get => _itemDetail; set => SetProperty(ref _itemDetail, value); }

    public ObservableCollection<BarCodeResult> BarCodeData { get => _barCodeData; set => SetProperty(ref _barCodeData, value); }

    public List<ItemDetail>? TotItemDetail { get => _totItemDetail; set => SetProperty(ref _totItemDetail, value); }
    /// <summary>
    /// Unlike the other properties, this setter assigns the value without raising PropertyChanged,
    /// so bindings are not told when it changes. Null means no usable flag was passed in.
    /// </summary>
    public bool? IsFromPickup
    {
        get { return _isFromPickup; }
        set
        {
            if (!Equals(_isFromPickup, value))
            {
                _isFromPickup = value;
            }
        }
    }
    public bool IsStopServerUpdate { get => _isStopServerUpdate; set => SetProperty(ref _isStopServerUpdate, value); }
    public string BarCode { get => _barCode; set => SetProperty(ref _barCode, value); }
    public string Barcode { get => _matchedBarcode; set => SetProperty(ref _matchedBarcode, value); }
    public bool DrawerStatus { get => _drawerStatus; set => SetProperty(ref _drawerStatus, value); }
    public IApplicationStateService ApplicationStateService { get; }
    /// <summary>
    /// Multiple = true lets a single camera frame report several codes, which is why
    /// HandleBarcodesDetected loops over e.Results. All formats are accepted and TryHarder is on,
    /// while auto-rotation and inverted-image attempts are off.
    /// </summary>
    public BarcodeReaderOptions BarcodeReaderOptions { get; } = new()
    {
        AutoRotate = false,
        TryHarder = true,
        TryInverted = false,
        Formats = BarcodeFormats.All,
        Multiple = true
    };

    #region -- Overrides --
    /// <summary>
    /// Copies the new-message flag from shared state and sets every counter to zero. With no
    /// signed-in driver, the name text becomes a single space, the number becomes empty and the
    /// manifest shows "Pending".
    /// </summary>
    public CameraScannerViewModel(
        INavigationService navigationService, IApplicationStateService applicationStateService,
        IGeoLocationService geoLocationService) : base(navigationService)
    {
        ApplicationStateService = applicationStateService;
        IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
        IsScanning = false;
        IsTorchOn = false;
        BarCodeData = new ObservableCollection<BarCodeResult>();
        ScanStatusDesc = "";
        UnexpectedScanned = ExpectedScanned = TotalScanned = Expected = 0;
        DriverInfo = $"{ApplicationStateService.SignedInDriverDetail?.FirstName} {ApplicationStateService.SignedInDriverDetail?.LastName}";
        DriverNumber = ApplicationStateService.SignedInDriverDetail?.DriverNumber ?? "";
        DriverManifestInfo = "Manifest : " + (ApplicationStateService.SignedInDriverDetail?.ManifestNumber ?? "Pending");
    }

    /// <summary>
    /// Leaving the page switches the torch flag off, and any exception raised while doing so is
    /// swallowed.
    /// </summary>
    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        try
        {
            IsTorchOn = false;
        }
        catch (Exception)
        {
        }
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        try
        {
            // Every arrival closes the drawer and unsubscribes ApplicationStateService's events
            // before state is read from it again.
            DrawerStatus = false;
            ApplicationStateService.UnsubscribeEvents();

            IsNewMessageAvailable = ApplicationStateService.IsNewMessageAvailable;
            // The flag becomes true whenever IsWorkInOffline has any value. True is then shown as
            // "Offline" and false as "ONLINE".
            IsConnectionAvailable = ApplicationStateService.IsWorkInOffline != null;
            ConnectivityStatusText = IsConnectionAvailable ? "Offline" : "ONLINE";
            // Scanning and the torch are both switched on each time the page is navigated to.
            IsScanning = true;
            IsTorchOn = true;
            if (parameters["stop"] != null)
            {
                Stop = parameters["stop"] as MobileStop;
            }
            // Only the presence of this parameter matters: any non-null value, even false, sets
            // the flag to true.
            IsStopServerUpdate = parameters["IsStopServerUpdate"] == null ? false : true;
            // The as bool? cast yields null when the key is absent or holds a value of another
            // type.
            IsFromPickup = parameters["IsFromPickup"] as bool?;
            // When "Items" or "TotalItems" is not passed, the lists from before are kept; on the
            // first visit those are the empty lists from the field initializers.
            if (parameters["Items"] != null)
            {
                ItemDetail = parameters["Items"] as List<ItemDetail>;
            }
            if (parameters["TotalItems"] != null)
            {
                TotItemDetail = parameters["TotalItems"] as List<ItemDetail>;
            }
            // The {0} inside the interpolated string is simply the constant 0, so with 12 total
            // items the text starts as "Scanned/Total : 0/12". Expected is set only here.
            if (ItemDetail!=null && ItemDetail.Count>0 && TotItemDetail != null && TotItemDetail.Count>0)
            {
                ScanStatusDesc = $"Scanned/Total : {0}/{TotItemDetail.Count}";
                Expected = TotItemDetail.Count;
            }
            else
            {
                ScanStatusDesc = $"Scanned  : {0}";
            }
            // Cleared first, so a freight issue from an earlier visit is not carried over when
            // none is passed this time.
            UnknownFreightIssue = null;
            if (parameters["FreightIssue"] != null)
            {
                UnknownFreightIssue = parameters["FreightIssue"] as UnknownFreightIssue;
            }
        }
        catch (Exception exception)
        {
            // The error is reported to App Center Crashes, and whatever was set before the
            // exception stays as it is.
            Crashes.TrackError(exception);
            IsBusy = false;
        }
    }

    public ICommand ScanningCommand => new DelegateCommand<BarcodeDetectionEventArgs>(HandleBarcodesDetected);
    /// <summary>
    /// Handles camera detections. Scanning is paused while results are processed.
    /// </summary>
    public async void HandleBarcodesDetected(BarcodeDetectionEventArgs e)
    {
        try
        {
            // Scanning is paused while this batch is handled, and the finally block turns it back
            // on even if a step throws.
            IsScanning = false;
            foreach (var barcode in e.Results)
            {
                BarCode = barcode.Value;
                // A code is accepted when it matches an expected item's Barcode or when there are
                // no expected items at all. For example, with items A and B expected, reading C
                // takes the else branch.
                if (ItemDetail.Any(x => x.Barcode == BarCode) || !(ItemDetail.Count > 0))
                {
                    // Records the last accepted code so that GoBackCommand can return it.
                    Barcode = BarCode;
                    IAudioManager audioManager = AudioManager.Current;
                    Stream audioStream = await FileSystem.OpenAppPackageFileAsync(@"shortdign.wav");
                    var player = audioManager.CreatePlayer(audioStream);
                    // The player and its stream are disposed together once playback ends, so each
                    // detection creates and releases its own pair.
                    player.PlaybackEnded += (sender, e) => { player.Dispose(); audioStream.Dispose(); };
                    player.Play();
                    // A repeated accepted code only plays the sound; the counters and the recent
                    // list change only on its first read.
                    if (!UniqueScanCodeList.Any(x => x == BarCode))
                    {
                        UniqueScanCodeList.Add(BarCode);
                        if (ItemDetail != null && ItemDetail.Count > 0 && TotItemDetail != null && TotItemDetail.Count>0)
                        {
                            ScanStatusDesc = $"Scanned/Total : {UniqueScanCodeList.Count}/{TotItemDetail.Count}";
                        }
                        else
                        {
                            ScanStatusDesc = $"Scanned  : {UniqueScanCodeList.Count}";
                        }
                        // Scanning is switched back on here, before any later results in the same
                        // batch are handled.
                        IsScanning = true;
                        // Keeps the recent list at two entries. Starting from [A Black, B Green],
                        // a new code C removes A, turns B Black and adds C as Green, giving [B
                        // Black, C Green].
                        if (BarCodeData.Count() == 2)
                        {
                            BarCodeData.Remove(BarCodeData.First());
                        }
                        // Only Black and Green entries are recolored, so an earlier Red entry
                        // stays Red.
                        foreach (var barCode in BarCodeData)
                        {
                            if (barCode.LoadScanColor == "Black" || barCode.LoadScanColor == "Green")
                            {
                                barCode.LoadScanColor = "Black";
                            }
                        }
                        if (BarCodeData.Count() == 1)
                        {
                            BarCodeData.Add(new BarCodeResult { ScanResult = BarCode, LoadScanColor = "Green" });
                        }
                        else
                        {
                            BarCodeData.Add(new BarCodeResult { ScanResult = BarCode, LoadScanColor = "Green" });
                        }
                        // Replacing the collection with a copy gives the property a new reference,
                        // so SetProperty raises a change and bound views redraw, including the
                        // color edits made above.
                        BarCodeData = new ObservableCollection<BarCodeResult>(BarCodeData);
                        // Both counters rise together here; unexpected codes increase
                        // UnexpectedScanned instead.
                        TotalScanned = TotalScanned + 1;
                        ExpectedScanned = ExpectedScanned + 1;
                    }
                }
                else
                {
                    // Rejected path: the same trimming and recoloring as in the accepted path, but
                    // the new entry is added as Red.
                    if (BarCodeData.Count() == 2)
                    {
                        BarCodeData.Remove(BarCodeData.First());
                    }
                    foreach (var barCode in BarCodeData)
                    {
                        if (barCode.LoadScanColor == "Black" || barCode.LoadScanColor == "Green")
                        {
                            barCode.LoadScanColor = "Black";
                        }
                    }
                    if (BarCodeData.Count() == 1)
                    {
                        BarCodeData.Add(new BarCodeResult { ScanResult = BarCode, LoadScanColor = "Red" });
                    }
                    else
                    {
                        BarCodeData.Add(new BarCodeResult { ScanResult = BarCode, LoadScanColor = "Red" });
                    }
                    // Added even when this code was rejected before, so both the list and
                    // UnexpectedScanned count every repeated read.
                    BadScanCodeList.Add(BarCode);
                    UnexpectedScanned = UnexpectedScanned + 1;
                    BarCodeData = new ObservableCollection<BarCodeResult>(BarCodeData);
                    IAudioManager audioManager = AudioManager.Current;
                    Stream audioStream = await FileSystem.OpenAppPackageFileAsync(@"shorterror.mp3");
                    var player = audioManager.CreatePlayer(audioStream);
                    player.PlaybackEnded += (sender, e) => { player.Dispose(); audioStream.Dispose(); };
                    player.Play();
                }
            }
        }
        finally
        {
            IsScanning = true;
        }
    }
    public ICommand GoBackCommand => new DelegateCommand(HandleGoBackClick);
    /// <summary>
    /// Turns scanning and the torch off, waits one second, clears the torch flag again, and then
    /// navigates back with the results.
    /// </summary>
    public async void HandleGoBackClick()
    {
        IsScanning = false;
        IsTorchOn = false;
        await Task.Delay(1000);
        IsTorchOn = false;
        NavigationParameters parameters = new()
        {
            { "stop", Stop },
            { "FreightIssue", UnknownFreightIssue },
            { "IsNaviFromBack", true },
            { "IsNaviFromScan", true },
            { "Barcode", Barcode }
        };
        // The scan lists and IsFromPickup are added only when they carry something, so the
        // previous page finds the key missing rather than getting an empty list or a null flag.
        if (UniqueScanCodeList.Count > 0)
        {
            parameters.Add("UniqueScansList", UniqueScanCodeList);
        }
        if (BadScanCodeList.Count > 0)
        {
            parameters.Add("BadCamScansList", BadScanCodeList);
        }
        if (IsFromPickup.HasValue)
        {
            parameters.Add("IsFromPickup", IsFromPickup);
        }
        // GoBackAsync is not awaited, so this method ends as soon as navigation has been started.
        NavigationService.GoBackAsync(parameters);
    }

    /// <summary>
    /// Each read of this property builds a new command. Toggling the torch ignores
    /// unsupported-feature and permission exceptions and reports any other exception to Crashes.
    /// </summary>
    public Microsoft.Maui.Controls.Command FlashToggleCommand => new(async () =>
    {
        try
        {
            IsTorchOn = !IsTorchOn;
        }
        catch (FeatureNotSupportedException fnsEx)
        {
        }
        catch (PermissionException pEx)
        {
        }
        catch (Exception exception)
        {
            Crashes.TrackError(exception);
        }
    });

    public ICommand ToggleSideDrawerCommand => new DelegateCommand(HandleToggleSideDrawerClick);
    public void HandleToggleSideDrawerClick()
    {
        // Flips the drawer flag; OnNavigatedTo sets it back to false on every arrival.
        DrawerStatus = !DrawerStatus;
    }

    #endregion
}
