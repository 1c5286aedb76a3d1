/*
 * Covers the login page end to end on the simulated phone: online and offline sign-in, remembered
 * driver numbers, sessions still open on another device, admin and terminal users, the induction
 * driver's choice, release notes and the update check run during sign-in. Tests shape the store
 * before signing in, with Offer setting the offered version and Store.Add planting activity logs.
 * Results are then read from the store, SecureStorage and the device's dialog and activity
 * records. A new Phone on the same data directory reopens the app with its saved state.
 */
using AndroidHost;
using AndroidStandIn;
using MobileApi;
using TaldeNo.ViewModels;
using TaldeNo.Views;

namespace TaldeNo.Tests;

public class SignInJobTests
{
    /// <summary>
    /// Valid only while the manifest selection page is showing; on any other page the cast throws.
    /// </summary>
    private static Services.IApplicationStateService State(Phone phone) => ((DriverManifestSelectionViewModel)phone.Page.BindingContext).ApplicationStateService;

    /// <summary>
    /// Changes the offered version and its mandatory flag, then assigns the object back through the
    /// ApkInfo setter.
    /// </summary>
    private static void Offer(string version, bool mandatory)
    {
        var info = MobileApiServer.Store.ApkInfo;
        info["VersionString"] = version;
        info["IsMandatory"] = mandatory;
        MobileApiServer.Store.ApkInfo = info;
    }

    /// <summary>
    /// Counts logs for one driver number and activity type; each sign-in writes one log of type 1.
    /// </summary>
    private static int ActivityLogs(string driverNumber, int type)
        => MobileApiServer.Store.All("ActivityLogs").Count(l => MobileApiStore.Str(l["DriverNumber"]) == driverNumber && MobileApiStore.Int(l["ActivityType"]) == type);

    [Fact]
    public async Task A_driver_signs_in_online_is_logged_and_remembered_next_time()
    {
        var phone = PhoneSteps.Start();
        // Ticking the box before sign-in makes the app remember the driver number.
        phone.Check("check box");
        phone.SignIn("D200", "pass200");

        Assert.IsType<DriverManifestSelectionPage>(phone.Page);
        Assert.Equal(1, ActivityLogs("D200", 1));
        Assert.Equal("D200", await SecureStorage.GetAsync("DriverNumberForLogin"));
        Assert.Equal("M-2001", State(phone).SignedInDriverDetail.ManifestNumber);

        // The reopened app shows the saved number with the box still ticked.
        var again = new Phone(AndroidDevice.DataDirectory);
        Assert.Contains("entry \"Driver Number\": D200", again.Render());
        Assert.Contains("check box [x]", again.Render());
    }

    [Fact]
    public void A_remembered_driver_number_whose_password_is_gone_still_ends_the_session_at_log_out()
    {
        var phone = PhoneSteps.Start();
        phone.Check("check box");
        phone.SignIn("D200", "pass200");
        // Only the saved password is removed; the driver number stays remembered.
        SecureStorage.Remove("DefaultDriverPasswordForThisDevice");

        phone.Tap("button (Log Out)");
        // The Gps count is taken after log out; 120 seconds later it is unchanged, so no further
        // points were posted.
        var points = MobileApiServer.Store.All("Gps").Count();
        phone.Do("wait 120");

        Assert.IsType<LoginPage>(phone.Page);
        Assert.True(phone.Shows("entry \"Driver Number\": D200"));
        Assert.Equal(points, MobileApiServer.Store.All("Gps").Count());
    }

    [Fact]
    public void A_wrong_password_is_refused()
    {
        var phone = PhoneSteps.Start();

        phone.SignIn("D200", "wrong");

        Assert.Equal("Driver number or password is incorrect", phone.Answer("Okay"));
        Assert.IsType<LoginPage>(phone.Page);
    }

    [Fact]
    public void A_driver_still_active_on_another_device_is_warned_and_that_session_closed()
    {
        var phone = PhoneSteps.Start();
        // An active log from another phone number makes this sign-in meet a session on another
        // device.
        MobileApiServer.Store.Add("ActivityLogs", new() { ["DriverNumber"] = "D200", ["IsActive"] = true, ["PhoneNumber"] = "other-device", ["ActivityType"] = 1 });

        phone.SignIn("D200", "pass200");

        Assert.Equal("Another user is logged in onto a different device with same credentials", phone.Answer("Okay"));
        // The other device's log is set inactive, and sign-in still continues to manifest
        // selection.
        Assert.Contains(MobileApiServer.Store.All("ActivityLogs"), l => MobileApiStore.Str(l["PhoneNumber"]) == "other-device" && l["IsActive"]?.GetValue<bool>() == false);
        Assert.IsType<DriverManifestSelectionPage>(phone.Page);
    }

    [Fact]
    public void Offline_only_the_last_online_driver_signs_in_with_the_saved_details()
    {
        var phone = PhoneSteps.Start();
        phone.SignIn("D200", "pass200");
        // The reopened app keeps D200's details from the online sign-in, so offline only D200 is
        // accepted.
        phone = new Phone(AndroidDevice.DataDirectory);
        phone.Do("network off");

        phone.SignIn("D100", "pass100");
        Assert.Equal("Driver number or password is incorrect", phone.Answer("Okay"));

        phone.SignIn("D200", "pass200");
        Assert.StartsWith("You seem to be offline at the moment", phone.Answer("Okay"));
        Assert.IsType<DriverManifestSelectionPage>(phone.Page);
    }

    [Fact]
    public void An_admin_signs_in_for_an_issue_driver_in_admin_mode()
    {
        var phone = PhoneSteps.Start();
        phone.SignIn("A900", "admin900");

        phone.Type("Issue Driver Number", "D200");
        phone.Type("Issue Driver Password", "pass200");
        phone.Tap("button (Login As Issue Driver)");
        // Simulated time passes, and no Gps points are recorded for the admin session.
        phone.Do("wait 60");

        Assert.IsType<DriverManifestSelectionPage>(phone.Page);
        Assert.Equal(true, State(phone).SignedInDriverDetail.IsAdmin);
        Assert.Empty(MobileApiServer.Store.All("Gps"));
    }

    [Fact]
    public void A_terminal_user_opens_terminal_functions_and_is_logged()
    {
        var phone = PhoneSteps.Start();

        phone.SignIn("T500", "term500");

        Assert.IsType<TerminalFunctionsPage>(phone.Page);
        Assert.Equal(1, ActivityLogs("T500", 1));
    }

    [Theory]
    [InlineData("button (Stops)", typeof(DriverManifestSelectionPage))]
    [InlineData("button (Receive Scan)", typeof(ReceiveScanPage))]
    public void An_induction_driver_chooses_where_to_start(string choice, Type page)
    {
        var phone = PhoneSteps.Start();
        phone.SignIn("I300", "ind300");

        phone.Tap(choice);

        Assert.IsType(page, phone.Page);
    }

    [Fact]
    public void The_whats_new_notes_show_before_sign_in()
    {
        var phone = PhoneSteps.Start();

        phone.Tap("What's new");

        // Every setting whose name ends in _ver_notes must appear on screen.
        var notes = MobileApiServer.Store.All("Settings").Where(s => MobileApiStore.Str(s["Setting"]).EndsWith("_ver_notes")).Select(s => MobileApiStore.Str(s["ValueForSetting"]));
        Assert.All(notes, note => Assert.Contains(note, phone.Render()));
    }

    [Fact]
    public void An_optional_update_can_be_closed_and_sign_in_goes_on()
    {
        var phone = PhoneSteps.Start();
        Offer("8.1.3", mandatory: false);

        phone.SignIn("D200", "pass200");

        // Close dismisses the optional offer and sign-in goes on.
        Assert.Contains("there is a newer version 8.1.3 available", phone.Answer("Close"));
        Assert.IsType<DriverManifestSelectionPage>(phone.Page);
    }

    [Fact]
    public void A_mandatory_update_is_downloaded_and_installed_instead_of_signing_in()
    {
        var phone = PhoneSteps.Start();
        Offer("8.2.0", mandatory: true);

        phone.SignIn("D200", "pass200");

        Assert.Contains("This is mandatory version", phone.Answer("Okay"));
        // The download lands in the cache directory, and one install activity starts with the file
        // provider's content URI for it.
        Assert.True(File.Exists(Path.Combine(FileSystem.CacheDirectory, "DORVEFEN8.apk")));
        var install = Assert.Single(AndroidDevice.StartedActivities);
        Assert.Equal("content://com.taldeno.dorvefen.fileprovider/cache/DORVEFEN8.apk", install.Data.ToString());
        Assert.IsType<LoginPage>(phone.Page);
        // The loading indicator is cleared once the mandatory path returns to the login page.
        Assert.False(phone.Shows("Loading..."));
    }

    [Fact]
    public void Versions_are_compared_part_by_part()
    {
        var phone = PhoneSteps.Start();
        // A mandatory 8.0.10 does not stop sign-in, while 10.0 does; a plain string comparison
        // would put "10.0" before "8.0.10", because "1" sorts before "8".
        Offer("8.0.10", mandatory: true);
        phone.SignIn("D200", "pass200");
        Assert.IsType<DriverManifestSelectionPage>(phone.Page);

        phone.Tap("button (Log Out)");
        Offer("10.0", mandatory: true);
        phone.SignIn("D200", "pass200");

        Assert.Contains("there is a newer version 10.0 available. This is mandatory version", phone.Answer("Okay"));
    }

    [Fact]
    public void An_empty_password_is_refused_before_the_update_check()
    {
        var phone = PhoneSteps.Start();
        Offer("9.0.0", mandatory: true);

        // Only the driver number is typed, so the password check stops sign-in before any update
        // dialog, even with a mandatory 9.0.0 on offer.
        phone.Type("Driver Number", "D200");
        phone.Tap("button (Login)");

        Assert.Equal("Please enter password", phone.Answer("Okay"));
        Assert.Empty(AndroidDevice.Dialogs);
    }
}
