using Prism.Navigation;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of a delivered stop's proof of delivery.
/// </summary>
public class StopDeliveryPODInfoViewModel : BaseViewModel
{
    public StopDeliveryPODInfoViewModel(INavigationService navigationService) : base(navigationService)
    {
    }
}
