/*
 * Holds app-wide endpoint addresses as mutable static fields. On start, it starts App Center
 * analytics, crash reporting and distribution, then registers a callback that adds a text log to
 * crash reports.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Distribute;

namespace TaldeNo;

public partial class App : Application
{
    public static string APIEndPoint = @"https://mobileapi.example/api";

    /// <summary>
    /// Base address of the APK update files that ApkUpdater reads.
    /// </summary>
    public static string ApkUpdateEndPoint = @"https://updates.example";

    public App()
	{
		InitializeComponent();
    }

    protected override void OnStart()
    {
        AppCenter.Start("android=<app-center-android-secret>;",
                  typeof(Analytics), typeof(Crashes), typeof(Distribute));


        // Builds one text attachment from the report's times, device model, inner exception,
        // message, stack trace and Android thread details. Null-conditional access turns any
        // missing part into an empty string rather than throwing.
        Crashes.GetErrorAttachments = (ErrorReport report) =>
        {
            var exceptionInfo = "App Start Time : " + report.AppStartTime + "  App Error Time : " + report.AppErrorTime + "";
            exceptionInfo = exceptionInfo + " Device : " + report.Device?.Model + "  Exception : " + report.Exception?.InnerException +
                           " Message : " + report.Exception?.Message + "";
            exceptionInfo = exceptionInfo + " Stack Trace : " + report.Exception?.StackTrace + " Android Error Details : "
                            + report.AndroidDetails?.ThreadName + " " + report.AndroidDetails?.Throwable + "";
            return new[]
            {
                ErrorAttachmentLog.AttachmentWithText(exceptionInfo, "DORVEFENExceptionDetails.txt"),
            };
        };
    }
}
