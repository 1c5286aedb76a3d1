using TaldeNo.Helper.Constants;
using TaldeNo.Helper.Storage;
using TaldeNo.ViewModels;

namespace TaldeNo.Views
{
    public partial class FreightPaperworkIssuePage : ContentPage
    {
        public FreightPaperworkIssuePage()
        {
            InitializeComponent();

            // Falls back to null when no shipment number was saved; the view model then receives
            // null.
            var shipmentNo = Preferences.Default.Get<string>(Constant.FreightPaperworkShipmentNo, null);

            // Read once at construction, so a number saved later is not picked up by this page
            // instance.
            BindingContext = new FreightPaperworkIssueViewModel(shipmentNo);
        }
    }
}
