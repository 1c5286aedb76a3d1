using Prism.Navigation;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of adding pro numbers and barcodes to a freight issue.
/// </summary>
public class AddFrightScanViewModel : BaseViewModel
{
    private string _almevoRefNumber;

    public AddFrightScanViewModel(INavigationService navigationService) : base(navigationService)
    {
    }

    /// <summary>
    /// The codes read by the camera, one a line.
    /// </summary>
    public string almevoRefNumber
    {
        get => _almevoRefNumber;
        set => SetProperty(ref _almevoRefNumber, value);
    }
}
