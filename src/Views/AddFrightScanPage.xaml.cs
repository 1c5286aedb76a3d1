/*
 * Code-behind for a scan page that uses an injected view model as its binding context and collects
 * scanned barcodes into the view model's almevoRefNumber on the main thread. Each detection adds
 * one trimmed value on a new line. Nothing here clears or deduplicates the collected text.
 */
using TaldeNo.ViewModels;

namespace TaldeNo.Views;

public partial class AddFrightScanPage : ContentPage
{
	public AddFrightScanPage(AddFrightScanViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;

	}

    private async void OnScanned(object sender, ZXing.Net.Maui.BarcodeDetectionEventArgs e)
    {
        // If the binding context is not this view model type, detections are ignored.
        var viewModel = BindingContext as AddFrightScanViewModel;
        if (viewModel == null)
            return;

        // Dispatch to main thread to avoid e.Results being disposed
        MainThread.BeginInvokeOnMainThread(() =>
        {
            System.Diagnostics.Debug.WriteLine($"AddFrightScanPage - OnScanned called. Thread: {Environment.CurrentManagedThreadId}");

            // Only the first result of each detection event is used; any others in that event are
            // dropped.
            var result = e.Results?.FirstOrDefault();
            var barcode = result?.Value?.Trim();

            if (string.IsNullOrWhiteSpace(barcode))
                return;

            // Append mode - add all barcodes continuously to existing refs
            if (string.IsNullOrEmpty(viewModel.almevoRefNumber))
            {
                viewModel.almevoRefNumber = barcode;
                System.Diagnostics.Debug.WriteLine($"AddFrightScanPage - Set almevoRefNumber: '{barcode}'");
            }
            else
            {
                // Scanning "A1" then "B2" gives "A1\nB2"; scanning a code again adds it again.
                viewModel.almevoRefNumber += "\n" + barcode;
                System.Diagnostics.Debug.WriteLine($"AddFrightScanPage - Appended to almevoRefNumber: '{barcode}'");
            }
        });
    }


}
