using Prism.Navigation;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of the device settings and diagnostics.
/// </summary>
public class DiagnosticsPageViewModel : BaseViewModel
{
    public DiagnosticsPageViewModel(INavigationService navigationService) : base(navigationService)
    {
    }
}
