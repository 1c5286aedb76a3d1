/*
 * Follows a driver from the stop list through offline work and the sync, where "wait 60" passes a
 * simulated minute. A delivery saved in work-offline mode stays at status 20 on the server until
 * Update Now sends it as 30. Update Now says when nothing waits and offers a retry when there is
 * no network. Overage pieces added without a network show as pending and go on Update Now. The
 * minute's sync brings in stops added on the server with a notification. GPS points post each
 * minute and gather while offline.
 */
using System.Text.Json.Nodes;
using AndroidHost;
using AndroidStandIn;
using MobileApi;
using Plugin.LocalNotification;
using TaldeNo.ViewModels;
using TaldeNo.Views;

namespace TaldeNo.Tests;

/// <summary>
/// Working offline and the sync (#11): the update cache page, the minute's stop sync and the GPS
/// points.
/// </summary>
public class OfflineSyncTests
{
    private static MobileApiStore Store => MobileApiServer.Store;

    private static void OpenUpdateCache(Phone phone)
    {
        phone.Tap("link: Menu");
        phone.Tap("button (Update Cache)");
        Assert.IsType<UpdateCachePage>(phone.Page);
    }

    [Fact]
    public void A_delivery_made_working_offline_waits_and_update_now_sends_it()
    {
        var phone = PhoneSteps.OnStopList();
        phone.Tap("link: Harbor Foods");
        phone.Tap("button (Deliver)");
        AndroidDevice.Dispatcher.RunUntil(() => phone.Shows("text: Harbor Foods"));
        // Tapping ONLINE switches to work-offline mode, so the save below stays on the phone even
        // with the network up.
        phone.Tap("link: ONLINE");
        Assert.True(phone.Shows("link: Offline"));
        phone.Type("Received By", "Ann Lee");
        phone.Tap("button (Save)");
        phone.Do("wait 60");
        // A minute later the server still shows status 20, so the minute's sync does not send an
        // offline delivery.
        Assert.Equal("20", Store.Get("Stops", 1001)["Status"].ToString());

        OpenUpdateCache(phone);
        Assert.True(phone.Shows("You have Pending  Stops that need to be uploaded."));
        phone.Tap("button (Update Now)");

        var stop = Store.Get("Stops", 1001);
        Assert.Equal("30 Ann Lee", $"{stop["Status"]} {stop["RecievedBy"]}");
        // A successful upload leaves IsWorkInOffline null, while the failed try in the next test
        // leaves it false.
        Assert.Null(((UpdateCacheViewModel)phone.Page.BindingContext).ApplicationStateService.IsWorkInOffline);
    }

    [Fact]
    public void Update_now_says_when_nothing_waits_and_asks_to_retry_without_a_network()
    {
        var phone = PhoneSteps.OnStopList();
        OpenUpdateCache(phone);

        phone.Tap("button (Update Now)");
        Assert.Equal("There is no pending data update to the server.", phone.Answer("Okay"));

        phone.Do("network off");
        phone.Tap("button (Update Now)");
        Assert.StartsWith("You do not seem to have a\u00A0internet connection available.", phone.Answer("Cancel and Exit"));
        Assert.Equal(false, ((UpdateCacheViewModel)phone.Page.BindingContext).ApplicationStateService.IsWorkInOffline);
    }

    [Fact]
    public void Overage_pieces_added_without_a_network_are_pending_on_the_update_cache_page_and_update_now_sends_them()
    {
        var phone = PhoneSteps.OnStopList();
        phone.Tap("link: Bright Office");
        phone.Tap("button (Add Overage Pieces)");
        phone.Do("network off");
        phone.Type("Piece Barcode", "OVR-0003");
        phone.Tap("button (Add Piece)");
        // A minute passes between the two pieces without a network, and both are still pending
        // afterwards.
        phone.Do("wait 60");
        phone.Type("Piece Barcode", "OVR-0004");
        phone.Tap("button (Add Piece)");
        phone.Tap("button (Close)");
        phone.Tap("button (Close)");

        OpenUpdateCache(phone);
        Assert.True(phone.Shows("You have Pending  Pieces that need to be uploaded.") && phone.Shows("Remain Pending Items    : 2"));
        phone.Do("network on");
        phone.Tap("button (Update Now)");

        // Only barcodes starting with OVR are compared, since the stop also holds other items;
        // both arrive in the order they were added.
        var pieces = Store.Get("Stops", 1003)["ItemDetail"].AsArray().Select(i => i["Barcode"].ToString());
        Assert.Equal(["OVR-0003", "OVR-0004"], pieces.Where(b => b.StartsWith("OVR")));
    }

    [Fact]
    public void A_stop_added_on_the_server_arrives_at_the_minute_sync_with_a_notification()
    {
        var phone = PhoneSteps.OnStopList();
        // Shown is cleared so that the check below sees only notifications from this minute's
        // sync.
        LocalNotificationCenter.Current.Shown.Clear();
        var stop = Store.Get("Stops", 1001);
        stop["stop_event_id"] = 5099;
        stop["StopName"] = "Late Addition Cafe";
        Store.Add("Stops", stop);
        // The same object is changed and added again without its ItemDetail, so one new stop has
        // items and the other has none.
        stop["stop_event_id"] = 5098;
        stop["StopName"] = "Empty Dock";
        stop.Remove("ItemDetail");
        Store.Add("Stops", stop);

        phone.Do("wait 60");

        Assert.True(phone.Shows("link: Late Addition Cafe") && phone.Shows("link: Empty Dock"));
        Assert.Contains(LocalNotificationCenter.Current.Shown, n => n.Description == "You have received new stops");
    }

    [Fact]
    public void Gps_points_are_posted_each_minute_and_sent_in_a_batch_after_being_offline()
    {
        var phone = PhoneSteps.OnStopList();
        // DriverId 2 picks this driver's points out of all the Gps rows.
        int Points() => Store.All("Gps").Count(p => p["DriverId"]?.ToString() == "2");

        phone.Do("wait 60");
        Assert.Equal(1, Points());

        phone.Do("network off");
        phone.Do("wait 60");
        // While offline, the minute's point is not posted.
        Assert.Equal(1, Points());

        phone.Do("network on");
        phone.Do("wait 60");
        // Back online, the next minute posts the held point and a new one: 1 + 2 = 3.
        Assert.Equal(3, Points());
    }
}
