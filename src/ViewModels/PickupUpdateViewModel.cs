using Prism.Navigation;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of recording a pickup.
/// </summary>
public class PickupUpdateViewModel : BaseViewModel
{
    public PickupUpdateViewModel(INavigationService navigationService) : base(navigationService)
    {
    }
}
