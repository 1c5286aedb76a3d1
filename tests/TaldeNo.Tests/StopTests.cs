/*
 * Checks the stop service against the in-process mobile API: reading a manifest's stops,
 * incremental refreshes, stop updates, item scans, offline reads from the cache, added and deleted
 * pieces, and GPS posts. Each test gets its own service layer and signs in as D200 before it runs.
 * Tests then call the service and compare the results with `MobileApiServer.Store`. That store is
 * reached through its type rather than an instance, and several tests change it directly to set up
 * their case.
 */
using AndroidStandIn;
using MobileApi;
using TaldeNo.Models;
using TaldeNo.Services;

namespace TaldeNo.Tests;

public class StopTests : IAsyncLifetime
{
    /// <summary>
    /// The layer starts with the network on, so service calls reach the API server unless a test
    /// turns the network off.
    /// </summary>
    private readonly ServiceLayer _app = new(networkOn: true);

    private IStopService Stops => _app.Get<IStopService>();

    /// <summary>
    /// xUnit runs this before every test, so each test starts signed in as D200; the offline test
    /// signs in again as D100.
    /// </summary>
    public Task InitializeAsync() => _app.SignIn("D200", "pass200");

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Every call uses driver D200 and manifest M-2001; only the refresh flag varies.
    /// </summary>
    private async Task<List<MobileStop>> ListOfD200(bool refresh = false) => await Stops.GetStopsFromApi("D200", manifest_number: "M-2001", refresh: refresh);

    [Fact]
    public async Task The_stop_list_holds_the_manifests_stops_with_their_items_and_images()
    {
        var stops = await ListOfD200();

        // The IDs must match in this exact order, so both the content and the ordering of the list
        // are checked.
        Assert.Equal([5001, 5002, 5003, 5004, 5005, 5006, 5007], stops.Select(s => s.stop_event_id));
        Assert.Equal(["ITM-0001", "ITM-0002", "ITM-0003"], stops.Single(s => s.Id == 1003).ItemDetail.Select(i => i.Barcode));
        Assert.Equal(3, Assert.Single(stops.Single(s => s.Id == 1004).MobileImages).ImageType);
        Assert.Equal(3, stops.Count(s => s.IsPickup == true && s.PickupStopName == "ACME Pickup"));
    }

    [Fact]
    public async Task A_refresh_answers_only_the_stops_changed_since_the_previous_fetch()
    {
        // This first read sets the point that later refreshes compare against.
        await ListOfD200();
        MobileApiServer.Store.Update("Stops", 1002, s => s["ShipmentNotes"] = "Use the side door");

        // The first refresh returns only stop 1002, carrying the new note; the second returns
        // nothing, because no stop has changed since that refresh.
        Assert.Equal("Use the side door", Assert.Single(await ListOfD200(refresh: true)).ShipmentNotes);
        Assert.Empty(await ListOfD200(refresh: true));
    }

    [Fact]
    public async Task A_delivered_stop_reads_back_delivered()
    {
        // The tuple assignment sets status, receiver, delivered pieces and delivery time in one
        // step.
        var stop = (await ListOfD200()).Single(s => s.Id == 1001);
        (stop.Status, stop.RecievedBy, stop.ActualDelPcs, stop.ActualDeliveryDatetime) = (30, "Ann Lee", 3, DateTime.Now);

        Assert.True(await Stops.UpdateStop(stop));

        var read = (await ListOfD200()).Single(s => s.Id == 1001);
        // StopName and PriorityLevel are never set here, so their appearing in the read-back shows
        // the update kept the stop's other fields.
        Assert.Equal("30 Ann Lee 3 Harbor Foods 1", $"{read.Status} {read.RecievedBy} {read.ActualDelPcs} {read.StopName} {read.PriorityLevel}");
        Assert.NotNull(read.ActualDeliveryDatetime);
    }

    [Fact]
    public async Task A_receive_scan_comes_back_with_an_id_and_shows_on_its_item()
    {
        var item = (await _app.Get<IItemService>().GetItemList()).Single(i => i.Barcode == "RCV-1001");

        var scan = await _app.Get<IItemScanEventService>().AddItemScanEvent(new ItemScanEvent
        { ItemDetailId = item.Id, StopDetailId = item.StopDetailId, ScanTypeId = 1, Barcode = item.Barcode, ScanDatetime = DateTime.Now, ScanNote = "Mobile API", DriverId = 2 }, true);

        // A positive Id means the server assigned one to the new scan.
        Assert.True(scan.Id > 0);
        // No manifest is given, so all of D100's stops are read.
        var stops = await Stops.GetStopsFromApi("D100");
        Assert.Equal(scan.Id, Assert.Single(stops.SelectMany(s => s.ItemDetail).Single(i => i.Barcode == "RCV-1001").ItemScanEvent).Id);
    }

    [Fact]
    public async Task Cached_scans_count_as_sent_once_the_server_takes_them_and_a_read_adds_the_servers_scans()
    {
        var scans = _app.Get<IItemScanEventService>();
        var item = (await _app.Get<IItemService>().GetItemList()).Single(i => i.Barcode == "RCV-1001");
        // The cache is seeded with two unsent scans: one points at an item ID the server lacks,
        // and one points at a real item.
        _app.Get<ICacheService>().SaveToCache("ItemScanEvents", new List<ItemScanEvent> {
            new() { ItemDetailId = 999999, ScanTypeId = 1, Barcode = "NO-SUCH-PIECE", IsServerUpdated = false },
            new() { ItemDetailId = item.Id, StopDetailId = item.StopDetailId, ScanTypeId = 1, Barcode = item.Barcode, ScanDatetime = DateTime.Now } });

        await scans.UpdateItemScans();

        // Only the scan the server accepted is marked sent; the one with the unknown item stays
        // unsent.
        Assert.Equal([false, true], scans.GetCachedScanEvents().Select(s => s.IsServerUpdated));
        Assert.Contains(await scans.GetScanItemsEvents(), s => s.ItemDetailId == item.Id && s.Id > 0);
    }

    [Fact]
    public async Task Offline_reading_one_manifests_stops_keeps_the_drivers_other_manifest_cached()
    {
        // Moving stop 1102 to a second manifest gives D100 stops on two manifests.
        MobileApiServer.Store.Update("Stops", 1102, s => s["Manifest"] = "M-1002");
        await _app.SignIn("D100", "pass100");
        // Both manifests' stops are cached while the network is still on.
        _app.Get<ICacheService>().SaveToCache("MobileStops", await Stops.GetStopsFromApi("D100"));
        AndroidDevice.IsNetworkOn = false;

        // With the network off, each manifest is read from the cache; reading M-1001 first must
        // not drop M-1002's stop.
        Assert.Equal([1101], (await Stops.GetStopsFromApi("D100", manifest_number: "M-1001")).Select(s => s.Id));
        Assert.Equal([1102], (await Stops.GetStopsFromApi("D100", manifest_number: "M-1002")).Select(s => s.Id));
    }

    [Fact]
    public async Task New_pieces_join_their_stop_and_one_is_deleted()
    {
        Assert.True(await Stops.AddNewPieces([
            new() { StopDetailId = 1001, Barcode = "OVR-1", ItemDescription = "Overage", IsLoadScanned = true },
            new() { StopDetailId = 1001, Barcode = "OVR-2", ItemDescription = "Overage", IsLoadScanned = true }]));
        var added = (await ListOfD200()).Single(s => s.Id == 1001).ItemDetail;
        // Only the two new barcodes are listed, which shows stop 1001 had no items before.
        Assert.Equal(["OVR-1", "OVR-2"], added.Select(i => i.Barcode));

        Assert.True(await Stops.DeletePiece(added.First()));

        Assert.Equal("OVR-2", Assert.Single((await ListOfD200()).Single(s => s.Id == 1001).ItemDetail).Barcode);
    }

    [Fact]
    public async Task Gps_points_are_posted()
    {
        Assert.True(await Stops.PostDriverGPSData([new() { DriverId = 2, GeoLat = 45.52m, GeoLong = -122.68m, DeviceLocalTime = DateTime.Now, CreatedAtUtc = DateTime.UtcNow }]));

        // The single stored GPS row must carry driver 2; `MobileApiStore.Int` converts the stored
        // value before comparing.
        Assert.Equal(2, MobileApiStore.Int(Assert.Single(MobileApiServer.Store.All("Gps"))["DriverId"]));
    }
}
