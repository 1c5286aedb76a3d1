/*
 * Drives the app on a simulated phone through the Receive Scan page as the induction driver. It
 * checks what reaches the server store and which sounds play. Each test builds its phone in a
 * field initializer, then OpenReceiveScan signs in and keeps the page's view model so its services
 * can be reached directly. Scans arrive three ways: phone commands fed to the paired scanner,
 * manual ticks confirmed with Go, and camera reads. ScanTypes reads the server's record back,
 * Sounds reads the sound history, and Dispose cancels the scanner connection a test opened.
 */
using System.Reflection;
using AndroidHost;
using MobileApi;
using Plugin.Maui.Audio;
using Prism.Navigation;
using TaldeNo.PubSubEvents;
using TaldeNo.ViewModels;
using TaldeNo.Views;

namespace TaldeNo.Tests;

/// <summary>
/// Receive scans of the induction driver: the paired Bluetooth scanner, manual marks and the
/// camera (items 3101-3104 are RCV-1001..RCV-1004; today's items are seven in all).
/// </summary>
public class ReceiveScanTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own phone from
    /// PhoneSteps.Start.
    /// </summary>
    private readonly Phone _phone = PhoneSteps.Start();
    /// <summary>
    /// Collects barcodes published on BarCodeCaptureEvent in arrival order; only the repeat-filter
    /// test subscribes to it.
    /// </summary>
    private readonly List<string> _arrived = new();
    /// <summary>
    /// Stays null if a test fails before the page opens, which is why Dispose uses a
    /// null-conditional call.
    /// </summary>
    private ReceiveScanViewModel _receive;

    /// <summary>Signs in as the induction driver and opens Receive Scan, with the scanner's name saved first when given.</summary>
    private void OpenReceiveScan(string scannerName = null)
    {
        // The name is saved before sign-in, so it is already stored when the page opens and
        // connects; Wait keeps this helper synchronous.
        if (scannerName != null) SecureStorage.SetAsync("ScannerName", scannerName).Wait();
        _phone.SignIn("I300", "ind300");
        _phone.Tap("button (Receive Scan)");
        // Both casts assert, so a wrong page or binding fails here instead of later through a null
        // view model.
        _receive = Assert.IsType<ReceiveScanViewModel>(Assert.IsType<ReceiveScanPage>(_phone.Page).BindingContext);
    }

    /// <summary>
    /// Lists the ScanTypeId of every scan event the store holds for the item, in stored order. An
    /// empty list means nothing has reached the server yet, which the tests poll on with WaitFor.
    /// </summary>
    private static List<int?> ScanTypes(int itemId)
        => MobileApiServer.Store.FindItem(itemId)["ItemScanEvent"].AsArray().Select(e => MobileApiStore.Int(e["ScanTypeId"])).ToList();

    private static List<string> Sounds()
    {
        // Copies the list while holding its lock, so assertions compare a snapshot and not a list
        // another lock holder may be changing.
        lock (AudioManager.Played) return AudioManager.Played.ToList();
    }

    /// <summary>
    /// Subtracts one from the position Number reports to get the index the check command takes: a
    /// row reported as 3 is ticked with "check 2".
    /// </summary>
    private void CheckRow(string text) => _phone.Do($"check {_phone.Number(text) - 1}");

    /// <summary>
    /// Runs after each test and cancels the scanner's serial service; the null check covers tests
    /// that never reached the page.
    /// </summary>
    public void Dispose() => _receive?.BluetoothSerialService.Cancel();

    [Fact]
    public void A_barcode_from_the_paired_scanner_is_received_on_the_server_and_complete_returns_to_login()
    {
        OpenReceiveScan("CS4070");
        // The scans below are sent only after the page shows the scanner as connected.
        _phone.WaitFor(() => _phone.Shows("text: Connected"));

        // The scan command is expected to return nothing; any returned text fails the test.
        Assert.Null(_phone.Do("scan RCV-1001"));
        // The server receives the scan asynchronously, so the test polls the store before
        // asserting.
        _phone.WaitFor(() => ScanTypes(3101).Count > 0);

        Assert.Equal([1], ScanTypes(3101));
        Assert.Equal(["shortdign.wav"], Sounds());
        // One of today's seven items now counts as scanned, and the next assertion shows its row
        // has left the list.
        Assert.True(_phone.Shows("Scanned/Total : 1/7"));
        Assert.False(_phone.Shows("text: RCV-1001"));
        _phone.Tap("button (Complete)");
        Assert.IsType<LoginPage>(_phone.Page);
    }

    [Fact]
    public void A_scan_made_offline_is_queued_and_complete_sends_it()
    {
        OpenReceiveScan("CS4070");
        _phone.WaitFor(() => _phone.Shows("text: Connected"));
        _phone.Do("network off");

        _phone.Do("scan RCV-1002");
        // While offline the scan goes into ItemScanEventsToSend instead of being posted; the wait
        // ends once the queue holds it.
        _phone.WaitFor(() => _receive.ApplicationStateService.ItemScanEventsToSend.Count > 0);

        Assert.True(_phone.Shows("link: Offline") && _phone.Shows("Scanned/Total : 1/7"));
        // Nothing is on the server yet, even though the counter already shows the scan.
        Assert.Empty(ScanTypes(3102));
        _phone.Do("network on");
        // Complete, with the network back, is what sends the queue; the store shows the scan only
        // after this tap.
        _phone.Tap("button (Complete)");
        _phone.WaitFor(() => ScanTypes(3102).Count > 0);
        Assert.Equal([1], ScanTypes(3102));
        Assert.IsType<LoginPage>(_phone.Page);
    }

    [Fact]
    public void An_unknown_barcode_plays_the_error_sound_and_changes_nothing()
    {
        OpenReceiveScan("CS4070");
        _phone.WaitFor(() => _phone.Shows("text: Connected"));

        _phone.Do("scan NOT-A-PIECE");
        _phone.WaitFor(() => Sounds().Count > 0);

        Assert.Equal(["shorterror.mp3"], Sounds());
        // An unmatched code leaves the counter at 0/7 and RCV-1001 still pending.
        Assert.True(_phone.Shows("Scanned/Total : 0/7"));
        Assert.True(_phone.Shows("text: RCV-1001"));
        // Walks every item of every stop in the store, so a stray scan on any item would fail the
        // test.
        Assert.All(MobileApiServer.Store.All("Stops").SelectMany(MobileApiServer.Store.Items), i => Assert.Empty(i["ItemScanEvent"].AsArray()));
    }

    [Fact]
    public void The_scanner_connects_by_its_saved_name_and_its_codes_arrive_upper_case_without_repeats()
    {
        // The name is saved in lower case and the scanner still connects.
        OpenReceiveScan("cs4070");
        _phone.WaitFor(() => _phone.Shows("text: Connected"));
        // Subscribed after the connection is made, so only the codes from the scans below are
        // collected.
        _receive.EventAggregator.GetEvent<BarCodeCaptureEvent>().Subscribe(_arrived.Add);

        _phone.Do("scan rcv-1003");
        _phone.WaitFor(() => _arrived.Count == 1);
        _phone.Do("scan rcv-1003");
        // Three short waits give a repeated code time to arrive before the next, different code is
        // sent.
        for (var i = 0; i < 3; i++) _phone.Do("wait 0.3");
        _phone.Do("scan RCV-1004");
        _phone.WaitFor(() => _arrived.Count == 2);

        // Lower-case input arrives upper-cased and the repeated code is absent, so exactly two
        // entries remain.
        Assert.Equal(["RCV-1003", "RCV-1004"], _arrived);
        Assert.True(_phone.Shows("Scanned/Total : 2/7"));
    }

    [Fact]
    public void Manual_mode_marks_the_ticked_rows_with_scan_type_2()
    {
        OpenReceiveScan();
        // With no scanner name saved, Connect only shows this prompt.
        _phone.Tap("button (Connect)");
        Assert.Equal("Please Connect the Scanner", _phone.Answer("Okay"));

        _phone.Tap("button (Manual)");
        // The assertions below show the result of these taps: the four RCV items are marked and
        // the three ITM items are not.
        CheckRow("Select All");
        CheckRow("ITM-0001");
        CheckRow("ITM-0002");
        CheckRow("ITM-0003");
        _phone.Tap("button (Go)");

        // Manual marks carry scan type 2, while scanner and camera scans carry 1.
        Assert.All(new[] { 3101, 3102, 3103, 3104 }, id => Assert.Equal([2], ScanTypes(id)));
        Assert.All(new[] { 3001, 3002, 3003 }, id => Assert.Empty(ScanTypes(id)));
        Assert.True(_phone.Shows("Scanned/Total : 4/7"));
        // The substring RCV-100 matches all four received barcodes at once, so none of them may
        // still be listed.
        Assert.False(_phone.Shows("RCV-100"));
    }

    [Fact]
    public void A_camera_scan_comes_back_to_the_receive_page()
    {
        OpenReceiveScan();
        _phone.Tap("button (Camera)");
        Assert.IsType<CameraScannerPage>(_phone.Page);

        Assert.Null(_phone.Do("camera RCV-1003"));
        // The camera page keeps its own counts for this session: one scanned, one in total.
        Assert.True(_phone.Shows("Scn.Pcs: 1") && _phone.Shows("Tot.Pcs: 1"));
        // The lower-case read is matched to RCV-1004 as well, as the server assertions below show.
        Assert.Null(_phone.Do("camera rcv-1004"));
        _phone.Tap("button (Complete/Close)");

        Assert.IsType<ReceiveScanPage>(_phone.Page);
        // Camera reads reach the server after the page returns, so both items are polled.
        _phone.WaitFor(() => ScanTypes(3103).Count > 0 && ScanTypes(3104).Count > 0);
        Assert.Equal([1], ScanTypes(3103));
        Assert.Equal([1], ScanTypes(3104));
        Assert.True(_phone.Shows("Scanned/Total : 2/7"));
    }

    [Fact]
    public void The_camera_counts_expected_and_unexpected_codes_against_the_items_it_is_given()
    {
        OpenReceiveScan();
        // Only the four RCV items are taken, so TotalItems holds four entries.
        var items = _receive.ItemsList.Where(i => i.Barcode.StartsWith("RCV")).ToList();
        // NavigationService is non-public on BaseViewModel, so it is read by reflection to open
        // the camera page with parameters chosen here.
        var navigation = (INavigationService)typeof(BaseViewModel).GetProperty("NavigationService", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_receive);
        // Items gets only RCV-1001 while TotalItems gets all four; RunUntilIdle drains the
        // dispatcher so the page is showing before the scans.
        AndroidStandIn.AndroidDevice.Dispatcher.RunUntilIdle(() => navigation.NavigateAsync("CameraScannerPage", new NavigationParameters { { "Items", items.Take(1).ToList() }, { "TotalItems", items } }));

        _phone.Do("camera RCV-1001");
        // RCV-1002 is in TotalItems but not in Items, so it counts as unexpected: Req 4, Scn 1,
        // UnExp 1, Tot 1, with a success sound and then an error sound.
        _phone.Do("camera RCV-1002");

        foreach (var count in new[] { "Req.Pcs: 4", "Scn.Pcs: 1", "UnExp.Pcs: 1", "Tot.Pcs: 1" })
            Assert.True(_phone.Shows(count), _phone.Render());
        Assert.Equal(["shortdign.wav", "shorterror.mp3"], Sounds());
    }
}
