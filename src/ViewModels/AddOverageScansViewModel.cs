using Prism.Navigation;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of the overage pieces found at a stop.
/// </summary>
public class AddOverageScansViewModel : BaseViewModel
{
    public AddOverageScansViewModel(INavigationService navigationService) : base(navigationService)
    {
    }
}
