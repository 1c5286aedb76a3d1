/*
 * Exercises the driver's route against the simulated server store: choosing a manifest, the stop
 * list, a stop's details and the delivery form. Most tests start at the stop list through
 * PhoneSteps.OnStopList. Delivery tests reach the form with AtDelivery, fill it with
 * ReceivedWithAPhoto and check the stored result with AssertDeliveredOnTheServer. Periodic
 * behaviour, such as the manifest check and the sync that sends offline deliveries, is reached
 * with "wait" commands. Answer dismisses an alert and returns its text for checking.
 */
using System.Text.Json.Nodes;
using AndroidHost;
using AndroidStandIn;
using MobileApi;
using TaldeNo.ViewModels;
using TaldeNo.Views;

namespace TaldeNo.Tests;

/// <summary>
/// Choosing a manifest, the stop list, a stop's details and recording a delivery (#6).
/// </summary>
public class RouteTests
{
    private static MobileApiStore Store => MobileApiServer.Store;

    /// <summary>
    /// Opens the named stop from the stop list and returns the phone once its delivery page has
    /// loaded that stop.
    /// </summary>
    private static Phone AtDelivery(string stopName)
    {
        var phone = PhoneSteps.OnStopList();
        phone.Tap($"link: {stopName}");
        phone.Tap("button (Deliver)");
        // The delivery page reads its stop after a second's delay.
        AndroidDevice.Dispatcher.RunUntil(() => phone.Shows($"text: {stopName}"));
        return phone;
    }

    /// <summary>
    /// Converts the row position the same way as in the receive tests; because check toggles,
    /// ticking one manifest twice unticks it.
    /// </summary>
    private static void TickManifest(Phone phone, string number) => phone.Do($"check {phone.Number($"text: {number}") - 1}");

    private static void ReceivedWithAPhoto(Phone phone)
    {
        // Makes a valid delivery form: a receiver name and one photo as paperwork, taken from the
        // Paperwork (0) button, whose label counts photos.
        phone.Type("Received By", "Ann Lee");
        phone.Tap("button (Paperwork (0))");
        phone.Tap("button (Take Photo)");
        phone.Tap("button (Done)");
    }

    private static void AssertDeliveredOnTheServer()
    {
        // Stop 1001 is the stop these delivery tests complete.
        var stop = Store.Get("Stops", 1001);
        // The fields are joined into one string so a single assertion reports all four: status 30,
        // the receiver, 3 pieces and 1 pallet. RecievedBy is the store's field name as it stands.
        Assert.Equal("30 Ann Lee 3 1", $"{stop["Status"]} {stop["RecievedBy"]} {stop["ActualDelPcs"]} {stop["ActualDelPallets"]}");
        // Exactly one image is posted, with ImageType 1: the photo from ReceivedWithAPhoto.
        Assert.Equal("1", Assert.Single(stop["MobileImages"].AsArray())["ImageType"].ToString());
    }

    /// <summary>
    /// Taps Save, dismisses the alert and returns its text; used where the save is expected to be
    /// refused.
    /// </summary>
    private static string Save(Phone phone)
    {
        phone.Tap("button (Save)");
        return phone.Answer("Okay");
    }

    [Fact]
    public void One_ticked_manifest_starts_the_route_none_or_two_are_refused_and_logging_out_from_the_stops_ends_it()
    {
        var phone = PhoneSteps.Start();
        phone.SignIn("D100", "pass100");

        phone.Tap("button (Start Route)");
        // Nothing is ticked yet, so starting is refused.
        Assert.Equal("Please select a manifest to start your route", phone.Answer("Okay"));
        TickManifest(phone, "M-1001");
        TickManifest(phone, "M-1002");
        phone.Tap("button (Start Route)");
        // Two ticked manifests are refused as well.
        Assert.Equal("Please select only one manifest to start your route", phone.Answer("Okay"));
        // Ticking M-1002 again unticks it, leaving only M-1001 ticked.
        TickManifest(phone, "M-1002");
        phone.Tap("button (Start Route)");

        Assert.IsType<StopsListPage>(phone.Page);
        Assert.True(phone.Shows("link: Maple Bakery"));
        // Starting sets manifest 101 to status 10, while the unchosen 102 stays at 1.
        Assert.Equal("10", Store.Get("Manifests", 101)["StatusId"].ToString());
        Assert.Equal("1", Store.Get("Manifests", 102)["StatusId"].ToString());
        var log = Store.All("ActivityLogs").Last();
        // Starting logs activity type 1 with the manifest id and driver number; logging out below
        // adds type 2 for the same manifest.
        Assert.Equal("1 101 D100", $"{log["ActivityType"]} {log["DriverManifestId"]} {log["DriverNumber"]}");

        phone.Tap("link: Menu");
        phone.Tap("button (Log Out)");
        Assert.Equal("You are about to logout now. Are you sure?", phone.Answer("Yes"));
        Assert.IsType<LoginPage>(phone.Page);
        log = Store.All("ActivityLogs").Last();
        Assert.Equal("2 101", $"{log["ActivityType"]} {log["DriverManifestId"]}");
    }

    [Fact]
    public void With_no_manifest_the_three_minute_check_finds_one_added_later()
    {
        var phone = PhoneSteps.Start();
        phone.SignIn("D400", "pass400");

        // D400 has no manifest, so sign-in ends with the no-stops alert.
        Assert.StartsWith("You have not received any stops for today yet. Last time checked was", phone.Answer("Okay"));
        Assert.True(phone.Shows($"Waiting on First Manifest or Pickup Stops for {DateTime.Now:MM/dd/yyyy}"));
        // A manifest for today is added straight to the store, as the server would gain one later.
        Store.Add("Manifests", new JsonObject { ["Active"] = true, ["StatusId"] = 1, ["ManifestNumber"] = "M-4001", ["ManifestDate"] = DateTime.Today.ToString("s"), ["AssignedDriverId"] = 6 });
        // 180 seconds of simulated time is the three-minute check of the test name, which finds
        // the new manifest.
        phone.Do("wait 180");

        Assert.True(phone.Shows("text: M-4001"));
        Assert.False(phone.Shows("Waiting on First Manifest"));
        Assert.True(phone.Shows("button (Start Route)"));
    }

    [Fact]
    public void The_stop_list_shows_the_manifests_stops_and_redraws_once_on_each_sync()
    {
        var phone = PhoneSteps.OnStopList();
        var list = Assert.IsType<StopsListViewModel>(phone.Page.BindingContext);

        // Five entries, the pickup entry last, in the order the list holds them.
        Assert.Equal(["Harbor Foods", "Mercy Clinic", "Bright Office", "Corner Books", "ACME Pickup"], list.StopsList.Select(s => s.StopNameForSort));
        Assert.Equal(["Orange", "Red", "Green"], list.StopsList.Take(3).Select(s => s.PriorityLevelColor));
        Assert.True(phone.Shows("text: Tot Pcs: 3 | Tot Pallets: 1 | Tot Wgt:420.5"));
        Assert.True(phone.Shows("text: Pickups: 3 | Tot Pcs: 12 | Tot Pallets: 4"));
        // The third and fourth stops' sync details end, after the last " - ", in Waiting and
        // succeeded.
        Assert.Equal(["Waiting", "succeeded"], list.StopsList.Skip(2).Take(2).Select(s => s.ServerSyncDetails.Split(" - ").Last()));

        // A page opened from the list and closed again leaves the list with one subscription.
        phone.Tap("link: Corner Books");
        // This stop's details offer POD Info and no Deliver.
        Assert.True(phone.Shows("button (POD Info)") && !phone.Shows("button (Deliver)"));
        phone.Tap("button (Close)");
        var redraws = 0;
        // Attached after the detail page closed, so only list redraws from the sync below are
        // counted.
        list.PropertyChanged += (s, e) => redraws += e.PropertyName == nameof(list.StopsList) ? 1 : 0;
        Store.Update("Stops", 1003, s => s["StopName"] = "Bright Office Annex");
        // Sixty seconds of simulated time runs one sync, which picks up the renamed stop.
        phone.Do("wait 60");
        Assert.True(phone.Shows("link: Bright Office Annex"));
        // One redraw, not two, shows that opening and closing the detail page left a single
        // subscription.
        Assert.Equal(1, redraws);

        phone.Tap("link: ACME Pickup");
        // The pickup entry opens a list of three stops, matching "Pickups: 3" on the summary line.
        Assert.Equal(3, Assert.IsType<PickupStopsListViewModel>(phone.Page.BindingContext).PickupStopsList.Count);
    }

    [Fact]
    public void A_tapped_stop_opens_its_details_which_open_the_delivery_page_its_items_ask_for()
    {
        var phone = PhoneSteps.OnStopList();

        phone.Tap("link: Harbor Foods");
        Assert.IsType<StopDetailPage>(phone.Page);
        foreach (var text in new[] { "Harbor Foods", "12 Dock St, Portland, OR 97201", "Ann Lee", "503-555-0101", "Pcs : 3 | Pallets : 1", "3 cartons frozen food", "Status : Open" })
            Assert.True(phone.Shows($"text: {text}"), text);
        phone.Tap("button (Deliver)");
        Assert.IsType<DeliveryUpdatePage>(phone.Page);
        phone.Tap("button (Close)");
        // Two Close taps go back from the delivery page and then the detail page to the list.
        phone.Tap("button (Close)");
        phone.Tap("link: Bright Office");
        phone.Tap("button (Deliver)");
        // Bright Office has items, so Deliver opens the item delivery page instead of the plain
        // form.
        Assert.IsType<StopItemsDeliveryUpdatePage>(phone.Page);
    }

    [Fact]
    public void A_delivery_with_a_photo_is_saved_on_the_server_and_shows_synced_on_the_list()
    {
        var phone = AtDelivery("Harbor Foods");

        ReceivedWithAPhoto(phone);
        phone.Tap("button (Save)");

        var list = Assert.IsType<StopsListViewModel>(phone.Page.BindingContext);
        // After an online save, the stop's sync details end in succeeded.
        Assert.EndsWith(" - succeeded", list.StopsList.Single(s => s.StopName == "Harbor Foods").ServerSyncDetails);
        AssertDeliveredOnTheServer();
    }

    [Fact]
    public void A_delivery_saved_offline_waits_in_the_queues_until_the_refresh_after_the_network_is_back()
    {
        var phone = AtDelivery("Harbor Foods");

        ReceivedWithAPhoto(phone);
        phone.Do("network off");
        phone.Tap("button (Save)");
        Assert.StartsWith("You delivered this last stop while in OFFLINE mode.", phone.Answer("Okay"));
        // After the offline save the server still has status 20 for the stop.
        Assert.Equal("20", Store.Get("Stops", 1001)["Status"].ToString());
        phone.Do("network on");
        // The refresh after a simulated minute sends the queued delivery and its photo.
        phone.Do("wait 60");

        AssertDeliveredOnTheServer();
    }

    [Fact]
    public void A_delivery_is_refused_until_its_pieces_receiver_and_POD_paperwork_are_right()
    {
        var phone = AtDelivery("Mercy Clinic");

        // Three pieces exceed this stop's total; one is then below the required pieces until one
        // Lost on Route is added. "Al" has two characters, under the minimum of three, and a valid
        // name still lacks POD paperwork.
        phone.Type("Delivered Pcs", "3");
        phone.Type("Delivered Pallets", "0");
        Assert.StartsWith("Your delivered pieces are more than the total pieces.", Save(phone));
        phone.Type("Delivered Pcs", "1");
        Assert.StartsWith("You have entered a total number of Delivered Pcs that is less than the Req Pcs.", Save(phone));
        phone.Type("Lost on Route", "1");
        phone.Type("Received By", "Al");
        Assert.Equal("Received by name needs to be at least 3 characters long.", Save(phone));
        phone.Type("Received By", "Ray Park");
        Assert.Equal("Required POD Paper work", Save(phone));

        Assert.IsType<DeliveryUpdatePage>(phone.Page);
        // Each refusal keeps the user on the form and leaves stop 1002 at status 20 on the server.
        Assert.Equal("20", Store.Get("Stops", 1002)["Status"].ToString());
    }
}
