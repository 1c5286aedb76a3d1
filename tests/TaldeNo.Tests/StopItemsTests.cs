/*
 * Tests the delivery of a stop's individual pieces, its proof-of-delivery view and its overage
 * pieces against the server store. AtStop opens a stop from the list, and AtItems goes on to the
 * item delivery page, keeping its view model so Dispose can cancel the scanner connection.
 * ScanTypes and Pieces read back the server's scan events and piece list. Delivery scans carry
 * type 20 from the scanner or camera and 21 from manual ticks. Offline cases turn the network off,
 * check nothing reached the store, then let 60 simulated seconds send the queued work.
 */
using AndroidHost;
using AndroidStandIn;
using MobileApi;
using Plugin.Maui.Audio;
using TaldeNo.ViewModels;
using TaldeNo.Views;

namespace TaldeNo.Tests;

/// <summary>
/// A stop's item delivery scans, its POD info and its overage pieces (#7), for D200 on M-2001:
/// Bright Office has items 3001-3003 (ITM-0001..ITM-0003), Corner Books is delivered.
/// </summary>
public class StopItemsTests : IDisposable
{
    private static MobileApiStore Store => MobileApiServer.Store;
    /// <summary>
    /// Set by the helpers, or directly by tests that restart the phone.
    /// </summary>
    private Phone _phone;
    private StopItemsDeliveryUpdateViewModel _items;

    /// <summary>
    /// The optional scanner name is passed to OnStopList, which saves it before the stop list
    /// opens.
    /// </summary>
    private void AtStop(string stopName, string scannerName = null)
    {
        _phone = PhoneSteps.OnStopList(scannerName);
        _phone.Tap($"link: {stopName}");
    }

    private void AtItems(string scannerName = null)
    {
        AtStop("Bright Office", scannerName);
        _phone.Tap("button (Deliver)");
        _items = Assert.IsType<StopItemsDeliveryUpdateViewModel>(Assert.IsType<StopItemsDeliveryUpdatePage>(_phone.Page).BindingContext);
    }

    private static List<int?> ScanTypes(int itemId)
    {
        // Read while holding the lock on the store object, the same lock taken where a test clears
        // its messages.
        lock (Store) return Store.FindItem(itemId)["ItemScanEvent"].AsArray().Select(e => MobileApiStore.Int(e["ScanTypeId"])).ToList();
    }

    /// <summary>
    /// Barcodes of stop 1003's pieces in server order; added overage pieces appear after the three
    /// items.
    /// </summary>
    private static List<string> Pieces() => Store.Get("Stops", 1003)["ItemDetail"].AsArray().Select(i => i["Barcode"].ToString()).ToList();

    /// <summary>
    /// Converts the row position into the zero-based index the check command takes, as in the
    /// receive tests.
    /// </summary>
    private void TickRow(string barcode) => _phone.Do($"check {_phone.Number($"text: {barcode}") - 1}");

    public void Dispose() => _items?.BluetoothSerialService.Cancel();

    [Fact]
    public void Pieces_scanned_camera_read_and_ticked_are_delivery_scans_on_the_server_and_the_delivery_goes_back_to_the_list()
    {
        AtItems("CS4070");
        _phone.WaitFor(() => _phone.Shows("text: Connected"));

        _phone.Do("scan ITM-0001");
        _phone.WaitFor(() => ScanTypes(3001).Count > 0);
        _phone.Do("scan NOT-A-PIECE");
        // A second played sound is the error for the unknown code, checked below.
        _phone.WaitFor(() => AudioManager.Played.Count > 1);
        _phone.Tap("button (Camera)");
        _phone.Do("camera ITM-0002");
        _phone.Tap("button (Complete/Close)");
        _phone.WaitFor(() => ScanTypes(3002).Count > 0);
        _phone.Tap("button (Manual)");
        TickRow("ITM-0003");
        _phone.Tap("button (Go)");

        // Scanner and camera pieces carry 20, and the manually ticked piece carries 21.
        Assert.Equal([[20], [20], [21]], new[] { 3001, 3002, 3003 }.Select(ScanTypes));
        Assert.Equal("shorterror.mp3", AudioManager.Played[1]);
        // All three pieces now count as scanned, and the page shows the Manual label.
        Assert.True(_phone.Shows("Scanned/Total : 3/3") && _phone.Shows("text: Manual"));
        _phone.Tap("button (Save)");
        var delivery = Assert.IsType<DeliveryUpdateViewModel>(_phone.Page.BindingContext);
        // The delivery page loads its stop after a delay, so the test waits for the stop name.
        AndroidDevice.Dispatcher.RunUntil(() => _phone.Shows("text: Bright Office"));
        // The three scanned pieces carry over into ScannedDelPcs on the delivery form.
        Assert.Equal(3, delivery.Stop.ScannedDelPcs);
        _phone.Type("Received By", "Lia Chen");
        _phone.Tap("button (Save)");

        Assert.IsType<StopsListPage>(_phone.Page);
        // Saving returns to the list, and the server now has status 30 for the stop.
        Assert.Equal("30", Store.Get("Stops", 1003)["Status"].ToString());
    }

    [Fact]
    public void A_piece_ticked_offline_waits_in_the_scan_queue_until_the_network_is_back()
    {
        AtItems();
        _phone.Do("network off");

        _phone.Tap("button (Manual)");
        TickRow("ITM-0002");
        _phone.Tap("button (Go)");

        // The offline tick waits as one queued event, and nothing for it is on the server yet.
        Assert.Single(_items.ApplicationStateService.ItemScanEventsToSend);
        Assert.Empty(ScanTypes(3002));
        Assert.True(_phone.Shows("Scanned/Total : 1/3"));
        _phone.Do("network on");
        _phone.Do("wait 60");
        Assert.Equal([21], ScanTypes(3002));
    }

    [Fact]
    public void A_delivered_stop_shows_its_proof_of_delivery_and_its_POD_image_opens_large()
    {
        AtStop("Corner Books");
        _phone.Tap("button (POD Info)");

        foreach (var text in new[] { "Received By : J. Smith", $"Delivered : {DateTime.Today:MM/dd/yyyy} 09:15 AM", "Delivered Pcs : 2", "Delivered Pallets : 1", "Notes : Left at front desk", "POD Paperwork (1)" })
            Assert.True(_phone.Shows($"text: {text}"), text);
        _phone.Tap("image (");
        var pod = Assert.IsType<StopDeliveryPODInfoViewModel>(_phone.Page.BindingContext);
        // The large image shows the POD image path from the server.
        Assert.Equal("https://files.example/mobileimages/pod-5004.jpg", pod.ImageSourcePath);
        _phone.Tap("button (Close Image)");
        // Close Image hides the popup again.
        Assert.False(pod.IsShowImageInfoPopup);
    }

    [Fact]
    public void An_overage_piece_is_added_to_the_stop_on_the_server_and_deleted_again_an_empty_barcode_is_refused()
    {
        AtStop("Bright Office");
        _phone.Tap("button (Add Overage Pieces)");

        _phone.Tap("button (Add Piece)");
        // An empty barcode is refused with a prompt.
        Assert.Equal("Please scan or enter the piece barcode", _phone.Answer("Okay"));
        _phone.Type("Piece Barcode", "OVR-0001");
        _phone.Tap("button (Add Piece)");
        // The overage piece is added after the stop's three items on the server.
        Assert.Equal(["ITM-0001", "ITM-0002", "ITM-0003", "OVR-0001"], Pieces());
        Assert.True(_phone.Shows("text: OVR-0001"));

        _phone.Tap("button (Delete)");
        // Delete removes the only overage row, leaving the three items.
        Assert.Equal(3, Pieces().Count);
        Assert.False(_phone.Shows("OVR-0001"));
    }

    [Fact]
    public void The_scanner_set_from_the_stop_list_connects_on_the_overage_page_whose_pieces_the_delivery_then_lists_and_scans()
    {
        _phone = PhoneSteps.OnStopList();
        _phone.Tap("link: Menu");
        _phone.Tap("button (Settings)");
        // The scanner is picked and connected from the Settings page reached through the stop list
        // menu.
        _phone.Pick("Select Scanner", "CS4070 Barcode Scanner");
        _phone.Tap("button (Connect)");
        Assert.True(AndroidDevice.Dispatcher.RunUntil(() => _phone.Shows("text: Connected")));
        _phone.Tap("button (Back)");
        Assert.IsType<StopsListPage>(_phone.Page);

        // The app and the server start again, as the start does: the overage page connects the
        // saved scanner and its piece reaches the stop's delivery.
        ServiceLayer.StartServer(reload: true);
        lock (Store) Store["Messages"].Clear();
        // The new Phone reopens the app on the same data directory, so the scanner chosen above is
        // still saved.
        _phone = new Phone(AndroidDevice.DataDirectory);
        _phone.SignIn("D200", "pass200");
        // Ticks the manifest checkbox so that Start Route accepts it.
        _phone.Check("check box");
        _phone.Tap("button (Start Route)");
        _phone.Tap("link: Bright Office");
        _phone.Tap("button (Add Overage Pieces)");
        var overage = Assert.IsType<AddOverageScansViewModel>(_phone.Page.BindingContext);
        // Waits for the overage page to report the saved scanner as connected before scanning.
        _phone.WaitFor(() => overage.ApplicationStateService.IsScannerConnect);
        _phone.Do("scan OV-1");
        _phone.WaitFor(() => Pieces().Contains("OV-1"));
        _phone.Tap("button (Close)");

        _phone.Tap("button (Deliver)");
        _items = Assert.IsType<StopItemsDeliveryUpdateViewModel>(_phone.Page.BindingContext);
        // The scanner does not repeat the code it read last, so another piece comes between.
        _phone.Do("scan ITM-0001");
        _phone.Do("scan OV-1");
        // With OV-1 the stop has four pieces, two of which are scanned, so the counter reads 2/4.
        _phone.WaitFor(() => _phone.Shows("Scanned/Total : 2/4"));
    }

    [Fact]
    public void Overage_pieces_added_and_deleted_offline_reach_the_server_when_the_network_is_back()
    {
        AtStop("Bright Office");
        _phone.Tap("button (Add Overage Pieces)");

        _phone.Do("network off");
        _phone.Type("Piece Barcode", "OVR-0002");
        _phone.Tap("button (Add Piece)");
        // An overage piece added offline is not on the server until the network returns.
        Assert.DoesNotContain("OVR-0002", Pieces());
        _phone.Do("network on");
        _phone.Do("wait 60");
        Assert.Contains("OVR-0002", Pieces());

        _phone.Do("network off");
        _phone.Tap("button (Delete)");
        // A delete made offline likewise leaves the piece on the server until the sync after the
        // network is back.
        Assert.Contains("OVR-0002", Pieces());
        _phone.Do("network on");
        _phone.Do("wait 60");
        Assert.DoesNotContain("OVR-0002", Pieces());
    }
}
