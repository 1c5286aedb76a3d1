using AutoMapper;
using System.Windows.Input;
using Prism.Commands;
using Prism.Navigation;
using TaldeNo.Models;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of one stop's details, from which the stop is delivered, its POD info seen and
/// overage pieces added. Every page it opens gets the stop as "stop".
/// </summary>
public class StopDetailViewModel : BaseViewModel
{
    public StopDetailViewModel(INavigationService navigationService, IMapper mapper) : base(navigationService)
    {
        Mapper = mapper;
    }

    public IMapper Mapper { get; }

    private MobileStopViewModel _stop;
    public MobileStopViewModel Stop
    {
        get => _stop;
        set => SetProperty(ref _stop, value);
    }

    private string _pcsPalletsDetails;
    public string PcsPalletsDetails
    {
        get => _pcsPalletsDetails;
        set => SetProperty(ref _pcsPalletsDetails, value);
    }

    private string _stopStatus;
    public string StopStatus
    {
        get => _stopStatus;
        set => SetProperty(ref _stopStatus, value);
    }

    private bool _isDelivered;
    /// <summary>
    /// Status 30: the stop is delivered, so it shows its POD info instead of the delivery actions.
    /// </summary>
    public bool IsDelivered
    {
        get => _isDelivered;
        set => SetProperty(ref _isDelivered, value);
    }

    /// <summary>
    /// The stop is read on the first arrival and again when a page hands it back. A delivery that
    /// comes back with "completestopid" sends the driver on back to the stop list.
    /// </summary>
    public override async void OnNavigatedTo(INavigationParameters parameters)
    {
        if (parameters["completestopid"] != null)
        {
            await NavigationService.GoBackAsync();
            return;
        }
        if (Stop != null && parameters["stop"] == null)
        {
            return;
        }
        Stop = Mapper.Map<MobileStopViewModel>(parameters["stop"]);
        PcsPalletsDetails = $"Pcs : {Stop.ReqDelPcs} | Pallets : {Stop.ReqDelPallets}";
        IsDelivered = Stop.Status == (int)Utils.StopStatus.Delivered;
        StopStatus = "Status : " + (IsDelivered ? "Delivered" : Stop.Status == (int)Utils.StopStatus.StopException ? "Exception" : "Open");
    }

    public ICommand DeliverCommand => new DelegateCommand(HandleDeliverClick);
    /// <summary>
    /// A stop with items to scan is delivered item by item; any other on the delivery form.
    /// </summary>
    public async void HandleDeliverClick()
    {
        await NavigateWithStop(Stop.IsStopWithItems ? PageUris.StopItemsDeliveryUpdatePageUri : PageUris.DeliveryUpdatePageUri);
    }

    public ICommand PODInfoCommand => new DelegateCommand(HandlePODInfoClick);
    public async void HandlePODInfoClick()
    {
        await NavigateWithStop(PageUris.StopDeliveryPODInfoPageUri);
    }

    public ICommand AddOverageItemsCommand => new DelegateCommand(HandleAddOverageItemsClick);
    public async void HandleAddOverageItemsClick()
    {
        await NavigateWithStop(PageUris.AddOverageItemsPageUri);
    }

    public ICommand CloseCommand => new DelegateCommand(HandleCloseCommandClick);
    public async void HandleCloseCommandClick()
    {
        await NavigationService.GoBackAsync();
    }

    private Task<INavigationResult> NavigateWithStop(string uri)
    {
        return NavigationService.NavigateAsync(uri, new NavigationParameters { { "stop", Stop } });
    }
}
