using Prism.Navigation;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of one stop's details.
/// </summary>
public class StopDetailViewModel : BaseViewModel
{
    public StopDetailViewModel(INavigationService navigationService) : base(navigationService)
    {
    }
}
