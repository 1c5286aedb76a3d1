using TaldeNo.Helper.Constants;
using TaldeNo.Helper.Storage;
using TaldeNo.ViewModels;

namespace TaldeNo.Views
{
    public partial class FreightPaperworkIssuePage : ContentPage
    {
    }
}
