using TaldeNo.Model;

namespace TaldeNo
{
    /// <summary>
    /// Facts about the device and the signed-in user that pages read.
    /// </summary>
    public static class SessionInfo
    {
        /// <summary>
        /// The device's model name.
        /// </summary>
        public static string PhoneModel => DeviceInfo.Model;

        /// <summary>
        /// The terminal-functions driver of this session, once it is known.
        /// </summary>
        public static Driver DriverDetails { get; set; }
    }
}
