/*
 * Uses a service layer built without networkOn to check that offline work lands in the cache
 * queues that UpdateDataFromPhoneToServer later reads into the application state. A scan goes to
 * ItemScanEventsToSend, and a saved stop is later found in StopsToSend. A deleted freight barcode
 * is found in DeleteUnknownFreightBarcodeToSend.
 */
using TaldeNo.Models;
using TaldeNo.Services;

namespace TaldeNo.Tests;

public class OfflineQueueTests
{
    private readonly ServiceLayer _app = new();

    [Fact]
    public async Task A_scan_made_offline_waits_in_the_scan_queue()
    {
        var scan = new ItemScanEvent { ItemDetailId = 11, ScanTypeId = 1, Barcode = "BC-11" };

        var result = await _app.Get<IItemScanEventService>().AddItemScanEvent(scan);

        // Offline, AddItemScanEvent hands back the same object it was given.
        Assert.Same(scan, result);
        var queued = Assert.Single(_app.Get<ICacheService>().GetCacheByKey<List<ItemScanEvent>>("ItemScanEventsToSend"));
        Assert.Equal("BC-11", queued.Barcode);
    }

    [Fact]
    public void A_stop_saved_for_later_is_what_the_sync_finds_pending()
    {
        var state = _app.Get<IApplicationStateService>();
        state.SaveStopToCache(new MobileStop { Id = 3, stop_event_id = 30, Status = 30 });

        // Clearing StopsToSend first shows that the sync refills it from the cache.
        state.StopsToSend = null;
        Assert.True(_app.Get<ICacheService>().UpdateDataFromPhoneToServer(state));
        Assert.Equal(30, Assert.Single(state.StopsToSend).stop_event_id);
    }

    [Fact]
    public void A_freight_barcode_deleted_offline_is_what_the_sync_reads()
    {
        var state = _app.Get<IApplicationStateService>();
        _app.Get<IDriverMessagesService>().AddDeletedFreightBarcodeToSendCache(new UnknownFreightBarcode { Id = 4, IssueId = 2, BarcodeTypeId = 1, BarcodeValue = "PRO123" });

        Assert.True(_app.Get<ICacheService>().UpdateDataFromPhoneToServer(state));
        Assert.Equal("PRO123", Assert.Single(state.DeleteUnknownFreightBarcodeToSend).BarcodeValue);
    }
}
