// Stand-in for ZXing.Net.Maui. The device has no camera: the host finds the CameraBarcodeReaderView
// that is on screen and hands it the codes the camera sees (OnCodesSeen), which the view reports
// through BarcodesDetected as the real reader does.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace ZXing.Net.Maui
{
    [Flags]
    public enum BarcodeFormat
    {
        Aztec = 1,
        Codabar = 2,
        Code39 = 4,
        Code93 = 8,
        Code128 = 16,
        DataMatrix = 32,
        Ean8 = 64,
        Ean13 = 128,
        Itf = 256,
        Pdf417 = 512,
        QrCode = 1024,
        UpcA = 2048,
        UpcE = 4096,
    }

    public static class BarcodeFormats
    {
        public const BarcodeFormat All = BarcodeFormat.Aztec | BarcodeFormat.Codabar | BarcodeFormat.Code39 | BarcodeFormat.Code93 | BarcodeFormat.Code128
            | BarcodeFormat.DataMatrix | BarcodeFormat.Ean8 | BarcodeFormat.Ean13 | BarcodeFormat.Itf | BarcodeFormat.Pdf417 | BarcodeFormat.QrCode
            | BarcodeFormat.UpcA | BarcodeFormat.UpcE;
    }

    public enum CameraLocation
    {
        Rear,
        Front,
    }

    public record BarcodeReaderOptions
    {
        public bool AutoRotate { get; init; }
        public bool TryHarder { get; init; }
        public bool TryInverted { get; init; }
        public BarcodeFormat Formats { get; init; } = BarcodeFormats.All;

        /// <summary>Whether one detection reports every code in view, or only the first.</summary>
        public bool Multiple { get; init; }
    }

    public class BarcodeResult
    {
        public string Value { get; init; }
        public BarcodeFormat Format { get; init; }
    }

    public class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;

        public BarcodeResult[] Results { get; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>
        /// This returns the builder unchanged. The library's UseBarcodeReader registers the
        /// handlers that put the camera views on screen, and this stub needs none of them.
        /// </summary>
        public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
    }

    public class CameraBarcodeReaderView : View
    {
        public static readonly BindableProperty OptionsProperty = BindableProperty.Create(nameof(Options), typeof(BarcodeReaderOptions), typeof(CameraBarcodeReaderView),
            defaultValueCreator: b => new BarcodeReaderOptions());

        /// <summary>
        /// The torch and camera location are only stored here, and nothing reads them.
        /// </summary>
        public static readonly BindableProperty IsTorchOnProperty = BindableProperty.Create(nameof(IsTorchOn), typeof(bool), typeof(CameraBarcodeReaderView), false);
        public static readonly BindableProperty IsDetectingProperty = BindableProperty.Create(nameof(IsDetecting), typeof(bool), typeof(CameraBarcodeReaderView), true);
        public static readonly BindableProperty CameraLocationProperty = BindableProperty.Create(nameof(CameraLocation), typeof(CameraLocation), typeof(CameraBarcodeReaderView), CameraLocation.Rear);

        public event EventHandler<BarcodeDetectionEventArgs> BarcodesDetected;

        public BarcodeReaderOptions Options { get => (BarcodeReaderOptions)GetValue(OptionsProperty); set => SetValue(OptionsProperty, value); }
        public bool IsTorchOn { get => (bool)GetValue(IsTorchOnProperty); set => SetValue(IsTorchOnProperty, value); }
        public bool IsDetecting { get => (bool)GetValue(IsDetectingProperty); set => SetValue(IsDetectingProperty, value); }
        public CameraLocation CameraLocation { get => (CameraLocation)GetValue(CameraLocationProperty); set => SetValue(CameraLocationProperty, value); }

        /// <summary>
        /// For the host: the camera sees these codes (read as Code 128). While IsDetecting, they
        /// are reported through BarcodesDetected (only the first unless Options.Multiple).
        /// </summary>
        public void OnCodesSeen(params string[] codes)
        {
            if (!IsDetecting || codes.Length == 0)
                return;
            var seen = Options?.Multiple == true ? codes : codes.Take(1);
            // Every result is reported as Code 128, whatever the code is and whatever
            // Options.Formats allows. The library's results carry the format it actually decoded.
            BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(seen.Select(c => new BarcodeResult { Value = c, Format = BarcodeFormat.Code128 }).ToArray()));
        }
    }
}
