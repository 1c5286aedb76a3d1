/*
 * Tests the cache service's rules through a service layer built without networkOn. An entry
 * written now still counts as available 23 hours later but not 25 hours later, measured on the
 * AndroidDevice clock that the tests move forward. A list kept under one key grows while it is
 * fresh and starts over once it has expired. UpdateDataFromPhoneToServer copies each queued list
 * into the application state, and it returns false when only GPS points are waiting.
 */
using AndroidStandIn;
using TaldeNo.Models;
using TaldeNo.Services;

namespace TaldeNo.Tests;

public class CacheRulesTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own service
    /// layer.
    /// </summary>
    private readonly ServiceLayer _app = new();

    [Fact]
    public void An_entry_is_gone_a_day_after_it_was_written()
    {
        var cache = _app.Get<ICacheService>();
        cache.SaveToCache("ConfigSettings", new List<ConfigSettings> { new() { Setting = "pu_pro_length", ValueForSetting = "9" } });

        AndroidDevice.Clock.MoveOn(TimeSpan.FromHours(23));
        Assert.True(cache.CacheAvailable("ConfigSettings"));

        // 23 + 2 = 25 hours after the write the entry is gone, so the day's limit falls between
        // the two checks.
        AndroidDevice.Clock.MoveOn(TimeSpan.FromHours(2));
        Assert.False(cache.CacheAvailable("ConfigSettings"));
    }

    [Fact]
    public void A_cached_list_grows_while_fresh_and_starts_over_once_expired()
    {
        var cache = _app.Get<ICacheService>();
        cache.AddToCachedList("StopsToSend", new MobileStop { stop_event_id = 1 });
        cache.AddToCachedList("StopsToSend", new MobileStop { stop_event_id = 2 });
        Assert.Equal(new[] { 1, 2 }, cache.GetCacheByKey<List<MobileStop>>("StopsToSend").Select(s => s.stop_event_id));

        // Two days after the first add the list has expired, so the third add starts a new list:
        // [3], not [1, 2, 3].
        AndroidDevice.Clock.MoveOn(TimeSpan.FromDays(2));
        cache.AddToCachedList("StopsToSend", new MobileStop { stop_event_id = 3 });
        Assert.Equal(new[] { 3 }, cache.GetCacheByKey<List<MobileStop>>("StopsToSend").Select(s => s.stop_event_id));
    }

    [Fact]
    public void Loading_the_queues_reports_pending_work_but_not_for_gps_points_alone()
    {
        var cache = _app.Get<ICacheService>();
        var state = _app.Get<IApplicationStateService>();
        cache.AddToCachedList("GpsLoggingDataToSend", new GpsLoggingData { DriverId = 7 });

        // GPS points alone make the call return false, yet they are still loaded into the state's
        // GpsLoggingDataToSend.
        Assert.False(cache.UpdateDataFromPhoneToServer(state));
        Assert.Single(state.GpsLoggingDataToSend);

        cache.AddToCachedList("ImagesToSend", new MobileImages { PathName = "a.jpg" });
        cache.AddToCachedList("StopItemsToSend", new ItemDetail { Barcode = "NEW1" });
        cache.AddToCachedList("DeletedStopItemsToSend", new ItemDetail { Barcode = "OLD1" });
        cache.AddToCachedList("UnknownFreightIssueUpdateToSend", new UnknownFreightIssue { Id = 5 });

        // The cache keys and the state properties are named differently: StopItemsToSend fills
        // ItemsToSend and DeletedStopItemsToSend fills DeleteItemsToSend.
        Assert.True(cache.UpdateDataFromPhoneToServer(state));
        Assert.Equal("a.jpg", Assert.Single(state.ImagesToSend).PathName);
        Assert.Equal("NEW1", Assert.Single(state.ItemsToSend).Barcode);
        Assert.Equal("OLD1", Assert.Single(state.DeleteItemsToSend).Barcode);
        Assert.Equal(5, Assert.Single(state.UnknownFreightIssueUpdateToSend).Id);
    }
}
