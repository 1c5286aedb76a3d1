/*
 * Drives the app through a Phone started by PhoneSteps, tapping links and buttons and reading the
 * rendered screen, then checks the result both on screen and in the MobileApiServer store. On the
 * diagnostics page, the tests check the device id and version shown. They check that a chosen
 * scanner carries over when the app starts again from the same data directory. They also check
 * that Back hands an open freight issue back to its page. Log out asks first; Yes posts an
 * activity log of type 2 and stops the receive page's timed GPS posts, while an admin's log out
 * posts nothing.
 */
using System.Text.Json.Nodes;
using AndroidHost;
using AndroidStandIn;
using MobileApi;
using TaldeNo.ViewModels;
using TaldeNo.Views;

namespace TaldeNo.Tests;

/// <summary>
/// J25 diagnostics (the scanner, the picture quality, the device's details) and J26 log out.
/// </summary>
public class DiagnosticsTests
{
    /// <summary>
    /// The scanner name the diagnostics picker lists; the receive page must later report the same
    /// name.
    /// </summary>
    private const string Scanner = "CS4070 Barcode Scanner";

    private static Phone SignedIn(string driverNumber, string password)
    {
        var phone = PhoneSteps.Start();
        phone.SignIn(driverNumber, password);
        return phone;
    }

    /// <summary>
    /// Fails the test unless the current page's binding context is a T, and returns it typed, so
    /// tests can run its commands directly.
    /// </summary>
    private static T ViewModel<T>(Phone phone) => Assert.IsType<T>(phone.Page.BindingContext);

    /// <summary>
    /// Filters the server's activity logs by ActivityType; the log out tests count the logs of type
    /// 2.
    /// </summary>
    private static List<JsonObject> Logs(int type)
        => MobileApiServer.Store.All("ActivityLogs").Where(l => MobileApiStore.Int(l["ActivityType"]) == type).ToList();

    [Fact]
    public void The_scanner_chosen_in_diagnostics_is_the_one_the_receive_page_connects_to()
    {
        var phone = SignedIn("T500", "term500");
        phone.Tap("link: =");
        phone.Tap("link: Settings");
        // The rendered screen is the failure message, so a failed check shows what the page held
        // instead.
        Assert.True(phone.Shows($"Device Id : {AndroidDevice.AndroidId}") && phone.Shows("V:8.1.2"), phone.Render());
        Assert.True(phone.Shows($"picker Select Scanner: {Scanner} (chosen: none)"));

        phone.Pick("Select Scanner", Scanner);
        // Disconnected before the scanner is reached: it is not connected after all.
        var diagnostics = ViewModel<DiagnosticsPageViewModel>(phone);
        // Both commands run within one dispatcher pass, and after the short wait the scan is
        // refused, so the disconnect is what lasts.
        AndroidDevice.Dispatcher.RunUntilIdle(() => { diagnostics.ConnectScannerCommand.Execute(null); diagnostics.DisconnectScannerCommand.Execute(null); });
        phone.Do("wait 1");
        Assert.Equal("the scanner is not connected to the app", phone.Do("scan 1"));
        Assert.True(phone.Shows("text: Not Connected"));
        phone.Tap("button (Connect)");
        // RunUntil returns whether the condition came true, so the assert fails if Connected never
        // appears.
        Assert.True(AndroidDevice.Dispatcher.RunUntil(() => phone.Shows("text: Connected")));
        phone.Pick("Select Picture Quality", "0.5");
        Assert.Equal(0.5, ViewModel<DiagnosticsPageViewModel>(phone).ApplicationStateService.GetPictureQualityValue());
        phone.Tap("button (Back)");
        Assert.IsType<TerminalFunctionsPage>(phone.Page);

        // The app starts again: the receive page finds the scanner in what was saved.
        phone = new Phone(AndroidDevice.DataDirectory);
        phone.SignIn("I300", "ind300");
        phone.Tap("button (Receive Scan)");
        var receive = ViewModel<ReceiveScanViewModel>(phone);
        Assert.True(AndroidDevice.Dispatcher.RunUntil(() => receive.IsScannerConnected));
        Assert.Equal(Scanner, receive.SelectedBthDevice);
        // After the restart and a sign in as I300, the picture quality reads 1, not the 0.5 picked
        // earlier, while the scanner choice did carry over.
        Assert.Equal(1, receive.ApplicationStateService.GetPictureQualityValue());
    }

    [Fact]
    public void Diagnostics_opened_from_a_freight_issue_hands_the_issue_back()
    {
        var phone = SignedIn("T500", "term500");
        phone.Tap("button (View Details)");
        // The same text after Back shows that the issue page got its issue back.
        Assert.True(phone.Shows("Pro Numbers : 1"));

        phone.Tap("link: =");
        phone.Tap("link: Settings");
        Assert.IsType<DiagnosticsPage>(phone.Page);
        phone.Tap("button (Back)");

        Assert.IsType<FreightPaperworkIssuePage>(phone.Page);
        Assert.True(phone.Shows("Pro Numbers : 1"));
    }

    [Fact]
    public void Log_out_asks_first_then_posts_activity_type_2_and_shows_the_login_page()
    {
        var phone = SignedIn("T500", "term500");
        phone.Tap("link: =");
        phone.Tap("link: Log Out");
        // Answer returns the question's text; No leaves the user on the terminal functions page
        // and posts nothing.
        Assert.Equal("You are about to logout now. Are you sure?", phone.Answer("No"));
        Assert.IsType<TerminalFunctionsPage>(phone.Page);

        phone.Tap("link: =");
        phone.Tap("link: Log Out");
        phone.Answer("Yes");

        Assert.IsType<LoginPage>(phone.Page);
        // Exactly one type 2 log is posted, carrying the driver number and the Android id as its
        // phone number.
        var log = Assert.Single(Logs(2));
        Assert.Equal($"T500 {AndroidDevice.AndroidId}", $"{log["DriverNumber"]} {log["PhoneNumber"]}");
    }

    [Fact]
    public void Log_out_from_receive_scan_stops_the_polling_and_GPS()
    {
        var phone = SignedIn("I300", "ind300");
        phone.Tap("button (Receive Scan)");
        // A simulated minute on the receive page posts GPS points, which are counted before log
        // out.
        phone.Do("wait 60");
        var posted = MobileApiServer.Store.All("Gps").Count();
        Assert.True(posted > 0);

        // The command runs inside RunUntilIdle, so its question is on screen for the Answer that
        // follows.
        AndroidDevice.Dispatcher.RunUntilIdle(() => ViewModel<ReceiveScanViewModel>(phone).LogOutCommand.Execute(null));
        phone.Answer("Yes");
        Assert.IsType<LoginPage>(phone.Page);
        Assert.Equal("I300", MobileApiStore.Str(Assert.Single(Logs(2))["DriverNumber"]));

        // Two more minutes add no GPS point, so the timers stopped with the log out.
        phone.Do("wait 120");
        Assert.Equal(posted, MobileApiServer.Store.All("Gps").Count());
    }

    [Fact]
    public void An_admins_log_out_returns_to_the_login_page_and_posts_nothing()
    {
        var phone = SignedIn("A900", "admin900");
        phone.Type("Issue Driver Number", "D200");
        phone.Type("Issue Driver Password", "pass200");
        phone.Tap("button (Login As Issue Driver)");
        Assert.IsType<DriverManifestSelectionPage>(phone.Page);

        // The admin's log out asks nothing, so no Answer follows.
        AndroidDevice.Dispatcher.RunUntilIdle(() => ViewModel<DriverManifestSelectionViewModel>(phone).LogOutCommand.Execute(null));

        Assert.IsType<LoginPage>(phone.Page);
        Assert.Empty(Logs(2));
    }
}
