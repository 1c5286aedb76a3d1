using Prism.Navigation;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of the item scans of a stop's delivery.
/// </summary>
public class StopItemsDeliveryUpdateViewModel : BaseViewModel
{
    public StopItemsDeliveryUpdateViewModel(INavigationService navigationService) : base(navigationService)
    {
    }
}
