using System.Collections.ObjectModel;
using System.Windows.Input;
using AutoMapper;
using Prism.Commands;
using Prism.Navigation;
using TaldeNo.Models;

namespace TaldeNo.ViewModels;

/// <summary>
/// View model of a delivered stop's proof of delivery: who received it and when, the pieces and
/// pallets delivered, the notes, and the POD paperwork images (type 3) with their upload state.
/// </summary>
public class StopDeliveryPODInfoViewModel : BaseViewModel
{
    public StopDeliveryPODInfoViewModel(INavigationService navigationService, IMapper mapper) : base(navigationService)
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

    private ObservableCollection<PaperWorkImageSource> _imagesData = new ObservableCollection<PaperWorkImageSource>();
    public ObservableCollection<PaperWorkImageSource> ImagesData
    {
        get => _imagesData;
        set => SetProperty(ref _imagesData, value);
    }

    /// <summary>
    /// Each POD image is listed by its local and its server path, coloured as on the delivery
    /// page: Yellow not uploaded, Green uploaded with status 1, Red otherwise.
    /// </summary>
    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        Stop = Mapper.Map<MobileStopViewModel>(parameters["stop"]);
        ImagesData = new ObservableCollection<PaperWorkImageSource>((Stop.MobileImages ?? new List<MobileImages>())
            .Where(image => image.ImageType == 3)
            .SelectMany(image => new[] { image.PathName, image.ServerPathName }.Where(path => !string.IsNullOrEmpty(path)).Select(path => new PaperWorkImageSource
            {
                ImagePath = path,
                ImageStatusColor = image.IsServerUpdated == null || !image.IsServerUpdated.Value ? "Yellow" : image.ServerUpdateStatus == 1 ? "Green" : "Red"
            })));
        PODPaperworkImageCount = ImagesData.Count;
    }

    public ICommand CloseCommand => new DelegateCommand(HandleCloseCommandClick);
    public async void HandleCloseCommandClick()
    {
        await NavigationService.GoBackAsync();
    }
}
