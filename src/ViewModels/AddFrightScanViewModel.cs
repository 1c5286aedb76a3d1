using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using TaldeNo.Models;
using TaldeNo.PubSubEvents;
using TaldeNo.Services;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of adding pro numbers and barcodes to a freight issue.
/// </summary>
public class AddFrightScanViewModel : BaseViewModel
{
    private string _almevoRefNumber;
    private UnknownFreightIssue _unknownFreightIssue;
    private ObservableCollection<UnknownFreightBarcode> _freightBarcodes = new ObservableCollection<UnknownFreightBarcode>();

    public AddFrightScanViewModel(INavigationService navigationService, IApplicationStateService applicationStateService,
        IEventAggregator eventAggregator, IConnectivityService connectivityService, IDriverMessagesService driverMessagesService) : base(navigationService)
    {
        ApplicationStateService = applicationStateService;
        EventAggregator = eventAggregator;
        ConnectivityService = connectivityService;
        DriverMessagesService = driverMessagesService;
    }

    public IApplicationStateService ApplicationStateService { get; }
    public IEventAggregator EventAggregator { get; }
    public IConnectivityService ConnectivityService { get; }
    public IDriverMessagesService DriverMessagesService { get; }

    /// <summary>
    /// The codes read by the camera, the scanner or typed, one a line.
    /// </summary>
    public string almevoRefNumber
    {
        get => _almevoRefNumber;
        set => SetProperty(ref _almevoRefNumber, value);
    }

    /// <summary>
    /// The issue the codes are added to; its BarcodeTypes says which kind: 1 pro numbers, 2 barcodes.
    /// </summary>
    public UnknownFreightIssue UnknownFreightIssue
    {
        get => _unknownFreightIssue;
        set => SetProperty(ref _unknownFreightIssue, value);
    }

    /// <summary>
    /// The issue's codes of that kind.
    /// </summary>
    public ObservableCollection<UnknownFreightBarcode> FreightBarcodes
    {
        get => _freightBarcodes;
        set => SetProperty(ref _freightBarcodes, value);
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        if (parameters["FreightIssue"] != null)
        {
            UnknownFreightIssue = parameters["FreightIssue"] as UnknownFreightIssue;
            Title = UnknownFreightIssue.BarcodeTypes == 1 ? "Pro Numbers" : "Barcodes";
            FreightBarcodes = new ObservableCollection<UnknownFreightBarcode>(UnknownFreightIssue.UnknownFreightBarcode.Where(x => x.BarcodeTypeId == UnknownFreightIssue.BarcodeTypes));
        }

        // The paired scanner's codes come here while this page is open
        ApplicationStateService.UnsubscribeEvents();
        ApplicationStateService.BarCodeScanSubscriptionToken = EventAggregator.GetEvent<BarCodeCaptureEvent>()
            .Subscribe(HandledBarCodeCapture);
    }

    /// <summary>
    /// A scanned code is appended as a new line, as the camera's are.
    /// </summary>
    private void HandledBarCodeCapture(string barcode)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            almevoRefNumber = string.IsNullOrEmpty(almevoRefNumber) ? barcode : almevoRefNumber + "\n" + barcode;
        });
    }

    public ICommand RemoveBarcodeCommand => new DelegateCommand<UnknownFreightBarcode>(HandleRemoveBarcodeClick);

    /// <summary>
    /// A code the server already holds is deleted there, or queued for deleting while offline.
    /// </summary>
    public async void HandleRemoveBarcodeClick(UnknownFreightBarcode freightBarcode)
    {
        try
        {
            IsBusy = true;
            if (freightBarcode.Id > 0)
            {
                if (ConnectivityService.CheckConnectivity())
                {
                    await DriverMessagesService.DeletePiece(freightBarcode);
                }
                else
                {
                    DriverMessagesService.AddDeletedFreightBarcodeToSendCache(freightBarcode);
                }
            }
            UnknownFreightIssue.UnknownFreightBarcode.Remove(freightBarcode);
            FreightBarcodes.Remove(freightBarcode);
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
        IsBusy = false;
    }

    public ICommand SaveCommand => new DelegateCommand(HandleSaveClick);

    /// <summary>
    /// Each new line becomes a code of the issue, then the issue page is shown again with it.
    /// </summary>
    public async void HandleSaveClick()
    {
        try
        {
            foreach (string code in (almevoRefNumber ?? "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct())
            {
                if (!UnknownFreightIssue.UnknownFreightBarcode.Any(x => x.BarcodeTypeId == UnknownFreightIssue.BarcodeTypes && x.BarcodeValue == code))
                {
                    UnknownFreightIssue.UnknownFreightBarcode.Add(new UnknownFreightBarcode { IssueId = UnknownFreightIssue.Id, BarcodeTypeId = UnknownFreightIssue.BarcodeTypes, BarcodeValue = code });
                }
            }
            NavigationParameters parameters = new NavigationParameters
            {
                { "FreightIssue", UnknownFreightIssue },
                { "IsNaviFromBack", true }
            };
            await NavigationService.GoBackAsync(parameters);
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex);
        }
    }
}
