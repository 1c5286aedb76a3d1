namespace TaldeNo.Common
{
    /// <summary>
    /// App-wide settings that services read through the Default instance.
    /// </summary>
    public class CommonConstantStore
    {
        public static CommonConstantStore Default { get; } = new CommonConstantStore();

        /// <summary>
        /// Accuracy asked for on the first location request.
        /// </summary>
        public GeolocationAccuracy GPSAccuracyLevel { get; set; } = GeolocationAccuracy.Best;
    }
}
