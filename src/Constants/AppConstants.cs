namespace TaldeNo
{
    public static class AppConstants
    {
        /// <summary>
        /// App-wide events pages subscribe to.
        /// </summary>
        public static class Events
        {
            /// <summary>
            /// Raised with the picture's data when an image is chosen for a driver message.
            /// </summary>
            public static event Action<Stream> OnCameraImageSelected;
        }
    }
}
