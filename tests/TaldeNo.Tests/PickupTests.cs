/*
 * Drives the ACME Pickup list from the stop list. Pickup Now marks the first row, 1006, as arrived
 * and opens its form. Saving that form needs a 9-character pro number not used on another stop,
 * and it records the pickup as status 30, or holds it while offline. A row's Exception needs a
 * code and records status 40. The form's status simulator shows its result on the page. Stop reads
 * stop fields straight from the server store, to check what the app sent.
 */
using AndroidHost;
using AndroidStandIn;
using MobileApi;
using TaldeNo.ViewModels;
using TaldeNo.Views;

namespace TaldeNo.Tests;

/// <summary>
/// The pickup group of ACME Pickup: pickup now, recording a pickup, pickup exceptions and the
/// pickup status simulator (#8).
/// </summary>
public class PickupTests
{
    private static MobileApiStore Store => MobileApiServer.Store;

    /// <summary>
    /// D200's pickups of ACME Pickup, rows in stop name order: Lake Office Supply (1006), Pine
    /// Grocers (1007), Westside Hardware (1005).
    /// </summary>
    private static Phone OnPickups()
    {
        var phone = PhoneSteps.OnStopList();
        phone.Tap("link: ACME Pickup");
        // The list reads its stops after a second's delay.
        AndroidDevice.Dispatcher.RunUntil(() => phone.Shows("button (Pickup Now)"));
        return phone;
    }

    private static Phone AtPickupForm()
    {
        var phone = OnPickups();
        phone.Tap("button (Pickup Now)");
        return phone;
    }

    /// <summary>
    /// Joins the named fields of a stop with spaces; a missing field gives null, which string.Join
    /// writes as empty, so "" means the field is unset.
    /// </summary>
    private static string Stop(int id, params string[] fields) => string.Join(" ", fields.Select(f => Store.Get("Stops", id)[f]?.ToString()));

    [Fact]
    public void Pickup_now_sends_the_arrival_and_opens_the_pickup_form_and_a_rows_address_opens_its_details()
    {
        var phone = OnPickups();
        // Totals over the three rows: 3 pickups, 12 pieces, 4 pallets.
        Assert.True(phone.Shows("text: Pickups: 3 | Tot Pcs: 12 | Tot Pallets: 4"));
        Assert.Equal("", Stop(1006, "PickupArriveTime"));

        phone.Tap("button (Pickup Now)");

        Assert.IsType<PickupUpdatePage>(phone.Page);
        Assert.True(phone.Shows("text: Pickup Number : 7002") && phone.Shows("text: Req - Pcs : 2 | Pallets : 1"));
        // Pickup Now writes the arrival time and status 20 to the server as the form opens.
        Assert.NotEqual("", Stop(1006, "PickupArriveTime"));
        Assert.Equal("20", Stop(1006, "Status"));

        phone.Tap("button (Close)");
        Assert.True(phone.Shows("text: Pickups: 3 | Tot Pcs: 12 | Tot Pallets: 4"));
        // skip: 1 passes over the first matching link, and the tap opens the second row, Pine
        // Grocers (1007).
        phone.Tap("link: 500 Industrial Way", skip: 1);
        Assert.Equal("Pine Grocers", Assert.IsType<StopDetailViewModel>(phone.Page.BindingContext).Stop.StopName);
    }

    [Fact]
    public void A_pickup_needs_a_full_length_pro_number_on_no_other_stop_and_is_saved_picked_up()
    {
        var phone = AtPickupForm();
        phone.Type("Picked Up Pcs", "3");
        phone.Check("check box");
        phone.Type("Received By", "Bo Diaz");

        phone.Type("Pro Label Number", "70020");
        phone.Tap("button (Save)");
        // 70020 has 5 characters, short of the 9 required.
        Assert.Equal("Pro number must be 9 characters long.", phone.Answer("Okay"));
        phone.Type("Pro Label Number", "100200301");
        phone.Tap("button (Save)");
        // 100200301 has the full length but belongs to stop 5001, so the save is refused and the
        // stop stays at 20.
        Assert.StartsWith("Pro number 100200301 is already used on stop 5001", phone.Answer("Okay"));
        Assert.Equal("20", Stop(1006, "Status"));
        // The stop's own pro number is kept.
        phone.Type("Pro Label Number", "100200306");
        phone.Tap("button (Save)");

        // Saved as status 30 with 3 pieces and 1 pallet, which was not typed; the check box sets
        // BolVerified.
        Assert.Equal("30 3 1 100200306 true Bo Diaz", Stop(1006, "Status", "ActualPuPcs", "ActualPuPallets", "ProLabelNumber", "BolVerified", "PickupReceivedBy"));
        Assert.NotEqual("", Stop(1006, "PickupActualDatetime"));
        Assert.IsType<PickupStopsListPage>(phone.Page);
        var list = Assert.IsType<PickupStopsListViewModel>(phone.Page.BindingContext);
        // The list reads its stops after a delay, so the test waits for Completed before reading
        // the row's status.
        AndroidDevice.Dispatcher.RunUntil(() => phone.Shows("button (Completed)"));
        Assert.Equal(30, list.PickupStopsList.Single(s => s.stop_event_id == 5006).Status);
    }

    [Fact]
    public void A_pickup_saved_offline_is_queued_until_the_network_is_back()
    {
        var phone = AtPickupForm();
        phone.Type("Pro Label Number", "700200202");
        phone.Do("network off");
        phone.Tap("button (Save)");
        // Without a network the save is held with an offline notice, and the server stays at 20
        // until a minute after the network returns.
        Assert.StartsWith("You delivered this last stop while in OFFLINE mode.", phone.Answer("Okay"));
        Assert.Equal("20", Stop(1006, "Status"));

        phone.Do("network on");
        phone.Do("wait 60");
        Assert.Equal("30 700200202", Stop(1006, "Status", "ProLabelNumber"));
    }

    [Fact]
    public void A_pickup_exception_needs_a_code_and_is_saved_with_it()
    {
        var phone = OnPickups();
        // skip: 1 picks the second row's Exception, which is Pine Grocers (1007).
        phone.Tap("button (Exception)", skip: 1);
        Assert.True(phone.Shows("Exception Code") && phone.Shows("CLS - Shipper closed") && !phone.Shows("DMG"));

        phone.Tap("button (Save)");
        Assert.Equal("Please select Exception Code", phone.Answer("Okay"));
        phone.Pick("Exception Code", "NRY - Freight not ready");
        phone.Type("Notes", "Dock shut at 4");
        phone.Tap("button (Save)");

        // The picked NRY code is stored as ExceptionCode 5, with status 40 and the notes.
        Assert.Equal("40 5 Dock shut at 4", Stop(1007, "Status", "ExceptionCode", "PickupNotes"));
        AndroidDevice.Dispatcher.RunUntil(() => phone.Shows("button (Exceptioned)"));
        Assert.False(phone.Shows("Shipper closed"));
    }

    [Fact]
    public void The_pickup_status_simulator_accepts_an_update_with_a_password_and_says_why_it_refuses_one_without()
    {
        var phone = AtPickupForm();

        phone.Pick("Status", "PickedUp");
        phone.Type("Password", "secret");
        phone.Tap("button (Simulate Update)");
        Assert.Equal("Status update accepted (simulated)", phone.Answer("OK"));
        Assert.True(phone.Shows("Status: PickedUp") && phone.Shows("Success: True"));

        // A single space counts as no password.
        phone.Type("Password", " ");
        phone.Tap("button (Simulate Update)");
        Assert.Equal("Password is required", phone.Answer("OK"));
        Assert.True(phone.Shows("Success: False") && phone.Shows("Error: Password is required"));
    }
}
