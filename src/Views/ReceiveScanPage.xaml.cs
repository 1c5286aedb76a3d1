/*
 * Code-behind that only builds the page declared in its XAML.
 */
namespace TaldeNo.Views;

public partial class ReceiveScanPage : ContentPage
{
    public ReceiveScanPage()
    {
        InitializeComponent();
    }
}
