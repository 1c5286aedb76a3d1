using Prism.Navigation;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of the driver's stops of the chosen manifest.
/// </summary>
public class StopsListViewModel : BaseViewModel
{
    public StopsListViewModel(INavigationService navigationService) : base(navigationService)
    {
    }
}
