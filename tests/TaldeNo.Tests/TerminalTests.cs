/*
 * Drives a simulated phone through the terminal user's freight-issue screens and checks both what
 * is shown and what `MobileApiServer.Store` holds. Each test starts a fresh phone through
 * `SignedIn`, then uses taps, pickers, typed text and device commands. `Answer` dismisses an alert
 * with the named button and returns its message. The tests cover filtering by status and saving a
 * new issue through its checks. They also cover adding notes, entering and removing pro numbers
 * online and offline, and the refusals a closed issue gives.
 */
using AndroidHost;
using AndroidStandIn;
using MobileApi;
using TaldeNo.Models;
using TaldeNo.Services;
using TaldeNo.ViewModels;
using TaldeNo.Views;

namespace TaldeNo.Tests;

/// <summary>
/// The terminal user's freight issues (J20-J22): T500 has 601 (open, Portland, pro 123456789) and
/// 602 (closed).
/// </summary>
public class TerminalTests
{
    /// <summary>
    /// Starts the phone, stores a scanner name, signs in as T500 and requires the terminal
    /// functions page before returning.
    /// </summary>
    private static Phone SignedIn()
    {
        var phone = PhoneSteps.Start();
        // `Wait` blocks because this helper and the tests that use it are synchronous.
        SecureStorage.SetAsync("ScannerName", "CS4070 Barcode Scanner").Wait();
        phone.SignIn("T500", "term500");
        Assert.IsType<TerminalFunctionsPage>(phone.Page);
        return phone;
    }

    [Fact]
    public void The_issues_are_listed_by_the_chosen_status()
    {
        var phone = SignedIn();

        // With the default filter only the open issue is listed, along with its status, terminal
        // and note.
        Assert.True(phone.Shows("Issue # 601"));
        Assert.True(phone.Shows("Status : Open") && phone.Shows("Terminal : Portland Terminal") && phone.Shows("Note : Pallet without paperwork at door 4"));
        Assert.False(phone.Shows("Issue # 602"));
        phone.Pick("Select Status", "Closed");
        Assert.True(phone.Shows("Issue # 602") && phone.Shows("Terminal : Seattle Terminal"));
        Assert.False(phone.Shows("Issue # 601"));
        // Picking "All" lists the open and the closed issue together.
        phone.Pick("Select Status", "All");
        Assert.True(phone.Shows("Issue # 601") && phone.Shows("Issue # 602"));
    }

    [Fact]
    public void A_new_issue_is_checked_saved_with_a_photo_and_a_note_then_updated_with_a_second_note()
    {
        var phone = SignedIn();
        phone.Tap("button (Start New Issue)");

        // Saving checks the fields in a fixed order: terminal, then images, then issue text. Each
        // failed check shows one alert that must be dismissed before the next step.
        phone.Tap("button (Save)");
        Assert.Equal("Please select terminal", phone.Answer("Okay"));
        phone.Pick("Select Terminal", "Seattle Terminal");
        phone.Tap("button (Save)");
        Assert.Equal("Please capture images", phone.Answer("Okay"));
        phone.Tap("button (Take Photo)");
        Assert.True(phone.Shows("Images : 1"));
        phone.Tap("button (Save)");
        Assert.Equal("Please enter issue", phone.Answer("Okay"));
        phone.Type("Enter Issue", "Crate with no label");
        phone.Tap("button (Save)");

        Assert.IsType<TerminalFunctionsPage>(phone.Page);
        Assert.True(phone.Shows("Note : Crate with no label"));
        // The newest issue in the store is taken to be the one just saved.
        var issue = MobileApiServer.Store.All("FreightIssues").Last();
        var id = (int)issue["Id"];
        // Choosing "Seattle Terminal" must save TerminalLocatedId 2.
        Assert.Equal(2, (int)issue["TerminalLocatedId"]);
        Assert.Single(issue["UnknownFreightImage"].AsArray());

        // `skip: 1` passes over the first matching button, so the second listed issue is opened;
        // the test expects that to be the new one.
        phone.Tap("button (View Details)", skip: 1);
        Assert.True(phone.Shows("Images : 1") && phone.Shows("Crate with no label"));
        phone.Type("Enter Issue", "Forklift damage noted");
        phone.Tap("button (Save)");

        Assert.IsType<TerminalFunctionsPage>(phone.Page);
        Assert.True(phone.Shows("Note : Forklift damage noted"));
        var read = MobileApiServer.Store.Get("FreightIssues", id);
        // The second note is added after the first instead of replacing it, and the photo count
        // stays at one.
        Assert.Equal(["Crate with no label", "Forklift damage noted"], read["UnknownFreightNotes"].AsArray().Select(n => (string)n["NoteText"]));
        Assert.Single(read["UnknownFreightImage"].AsArray());
    }

    [Fact]
    public void With_no_statuses_listed_a_new_issue_is_saved_open()
    {
        var phone = SignedIn();
        // The store is locked while its status list is cleared.
        lock (MobileApiServer.Store) MobileApiServer.Store["FreightIssueStatuses"].Clear();
        phone.Tap("button (Start New Issue)");

        phone.Pick("Select Terminal", "Seattle Terminal");
        phone.Tap("button (Take Photo)");
        phone.Type("Enter Issue", "Crate with no label");
        phone.Tap("button (Save)");

        Assert.IsType<TerminalFunctionsPage>(phone.Page);
        var issue = MobileApiServer.Store.All("FreightIssues").Last();
        // With no statuses to choose from, the saved status is 0.
        Assert.Equal("0 Crate with no label", $"{issue["Status"]} {issue["UnknownFreightNotes"][0]["NoteText"]}");
    }

    [Fact]
    public void Pro_numbers_are_scanned_typed_and_seen_by_the_camera_and_one_is_removed()
    {
        var phone = SignedIn();
        phone.Tap("button (View Details)");
        phone.Tap("button (Pro Numbers)");
        Assert.True(phone.Shows("text: 123456789"));

        // Pro numbers arrive three ways: typed into the scanned-codes field, seen by the camera
        // and read by the scanner. `Do` returns null for each accepted device command.
        phone.Type("Scanned codes", "111222333");
        Assert.Null(phone.Do("camera 444555666"));
        Assert.Null(phone.Do("scan 777888999"));
        // With the network on, removing the existing pro number deletes it on the server at once.
        phone.Tap("button (Remove)");
        Assert.Empty(MobileApiServer.Store.Get("FreightIssues", 601)["UnknownFreightBarcode"].AsArray());
        phone.Tap("button (Save)");

        Assert.IsType<FreightPaperworkIssuePage>(phone.Page);
        // Back on the issue page, the three new pro numbers are counted, no barcodes are counted,
        // and the chosen terminal is kept.
        Assert.True(phone.Shows("Pro Numbers : 3") && phone.Shows("Barcodes : 0"));
        Assert.True(phone.Shows("Select Terminal: Portland Terminal | Seattle Terminal (chosen: Portland Terminal)"));
        phone.Tap("button (Take Photo)");
        phone.Type("Enter Issue", "Three pro labels found");
        phone.Tap("button (Save)");
        // The three new pro numbers are on the server only after the issue is saved, each with a
        // server ID and BarcodeTypeId 1.
        var barcodes = MobileApiServer.Store.Get("FreightIssues", 601)["UnknownFreightBarcode"].AsArray();
        Assert.Equal(["111222333", "444555666", "777888999"], barcodes.Select(b => (string)b["BarcodeValue"]));
        Assert.All(barcodes, b => Assert.True((int)b["Id"] > 0 && (int)b["BarcodeTypeId"] == 1));
    }

    [Fact]
    public void A_pro_number_removed_offline_is_queued_for_deleting()
    {
        var phone = SignedIn();
        phone.Tap("button (View Details)");
        phone.Tap("button (Pro Numbers)");
        phone.Do("network off");

        phone.Tap("button (Remove)");

        // Offline, the pro number leaves the screen but the server still holds it.
        Assert.False(phone.Shows("text: 123456789"));
        Assert.Single(MobileApiServer.Store.Get("FreightIssues", 601)["UnknownFreightBarcode"].AsArray());
        var cache = IPlatformApplication.Current.Services.GetService(typeof(ICacheService)) as ICacheService;
        var queued = cache.GetCacheByKey<List<UnknownFreightBarcode>>("DeleteUnknownFreightBarcodeToSend");
        // The removal is queued in the cache under its own key, holding only the entry with Id
        // 701.
        Assert.Equal(701, Assert.Single(queued).Id);
    }

    [Fact]
    public void A_closed_issue_refuses_photos_pro_numbers_and_barcodes()
    {
        var phone = SignedIn();
        // Switching to "Closed" makes the first View Details button open the closed issue.
        phone.Pick("Select Status", "Closed");
        phone.Tap("button (View Details)");

        phone.Tap("button (Take Photo)");
        Assert.Equal("This issue is closed. You cannot add new images", phone.Answer("Okay"));
        phone.Tap("button (Pro Numbers)");
        Assert.Equal("This issue is closed. You cannot add pronumbers", phone.Answer("Okay"));
        phone.Tap("button (Barcodes)");
        Assert.Equal("This issue is closed. You cannot add barcodes", phone.Answer("Okay"));
        // Nothing was added: the image count stays at zero and the issue page stays open.
        Assert.True(phone.Shows("Images : 0"));
        Assert.IsType<FreightPaperworkIssuePage>(phone.Page);
    }
}
