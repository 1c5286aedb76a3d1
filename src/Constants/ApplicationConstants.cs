namespace TaldeNo.Constants
{
    /// <summary>
    /// Names of the values the app keeps in secure storage.
    /// </summary>
    public static class ApplicationConstants
    {
        /// <summary>
        /// The paired Bluetooth scanner chosen in Diagnostics.
        /// </summary>
        public const string ScannerName = nameof(ScannerName);
    }
}
