// Stand-in for Microsoft.AppCenter (retired, and no registry serves it here): crash reporting is
// a service, so nothing is sent; what the app hands it is printed to the error stream.
namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
            => Console.Error.WriteLine($"[appcenter] started with {string.Join(", ", services.Select(s => s.Name))}");
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Distribute
{
    public class Distribute
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

    public class Crashes
    {
        public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

        /// <summary>
        /// TrackError only prints the exception's type and message; unlike App Center, properties
        /// and attachments are ignored, and GetErrorAttachments is never called here.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
            => Console.Error.WriteLine($"[appcenter] error tracked: {exception?.GetType().Name}: {exception?.Message}");
    }

    public class ErrorReport
    {
        public DateTimeOffset AppStartTime { get; set; }
        public DateTimeOffset AppErrorTime { get; set; }
        public Device Device { get; set; }
        public Exception Exception { get; set; }
        public AndroidErrorDetails AndroidDetails { get; set; }
    }

    public class Device
    {
        public string Model { get; set; }
    }

    public class AndroidErrorDetails
    {
        public string ThreadName { get; set; }
        public object Throwable { get; set; }
    }

    public class ErrorAttachmentLog
    {
        public string Text { get; private set; }
        public string FileName { get; private set; }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName) => new() { Text = text, FileName = fileName };
    }
}
