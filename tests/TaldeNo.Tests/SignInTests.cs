/*
 * Calls the app's service layer directly, without pages, against the server with the network on.
 * Signing in stores the base64 of "number:password" under APIAuthHeader, and later calls depend on
 * it, so each test signs in first. The last test overwrites that header to show a call with wrong
 * credentials gets nothing.
 */
using System.Text;
using TaldeNo.Models;
using TaldeNo.Services;

namespace TaldeNo.Tests;

public class SignInTests
{
    /// <summary>
    /// A new service layer per test, with the network on from the start.
    /// </summary>
    private readonly ServiceLayer _app = new(networkOn: true);

    private IDriverService Drivers => _app.Get<IDriverService>();

    [Fact]
    public async Task The_right_password_answers_the_driver_and_stores_the_basic_header()
    {
        // Before sign-in no driver detail is available.
        Assert.Null(await Drivers.GetDriverDetail());
        var driver = await _app.SignIn("D200", "pass200");

        Assert.Equal((2, "Sam", "Stops"), (driver.Id, driver.FirstName, driver.LastName));
        // "D200:pass200" is encoded as ASCII and then base64, the same form the last test writes
        // with a wrong password.
        Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("D200:pass200")), await SecureStorage.GetAsync("APIAuthHeader"));
    }

    [Fact]
    public async Task A_wrong_password_answers_nothing()
    {
        Assert.Null(await _app.SignIn("D200", "pass100"));
    }

    [Fact]
    public async Task A_driver_gets_todays_manifests()
    {
        await _app.SignIn("D100", "pass100");

        Assert.Equal(["M-1001", "M-1002"], (await Drivers.GetDriverManifests(1)).Select(m => m.ManifestNumber));
    }

    [Fact]
    public async Task A_started_manifest_reads_back_as_on_route()
    {
        await _app.SignIn("D200", "pass200");
        var manifest = Assert.Single(await Drivers.GetDriverManifests(2));
        // Status 10 with an on-route time is what starting a route writes, as the route tests show
        // on the server.
        manifest.StatusId = 10;
        manifest.OnRouteDateTime = DateTime.Now;

        await Drivers.UpdateDriverManifestStatus(manifest);

        var read = Assert.Single(await Drivers.GetDriverManifests(2));
        Assert.Equal(10, read.StatusId);
        Assert.NotNull(read.OnRouteDateTime);
    }

    [Fact]
    public async Task The_activity_log_is_posted_then_patched_and_read_back()
    {
        await _app.SignIn("D200", "pass200");
        // No log exists for D200 before the insert.
        Assert.Null(await Drivers.GetDriverActivityLog("D200"));

        var login = await Drivers.InsertDriverActivityLog(new DriverActivityLog { DriverNumber = "D200", IsActive = true, ActivityType = 1, PhoneNumber = "android-1", DriverDetailId = 2 });
        Assert.True((await Drivers.GetDriverActivityLog("D200")).IsActive);
        // The update carries only the number, IsActive and type, yet the read-back keeps the
        // inserted id and phone number, so it changes the existing log rather than adding one.
        await Drivers.UpdateDriverActivityLog(new DriverActivityLog { DriverNumber = "D200", IsActive = false, ActivityType = 2 });

        var latest = await Drivers.GetDriverActivityLog("D200");
        Assert.Equal((login.Id, false, 2, "android-1"), (latest.Id, latest.IsActive.Value, latest.ActivityType.Value, latest.PhoneNumber));
    }

    [Fact]
    public async Task A_call_with_wrong_credentials_gets_nothing()
    {
        await _app.SignIn("D200", "pass200");
        await SecureStorage.SetAsync("APIAuthHeader", Convert.ToBase64String(Encoding.ASCII.GetBytes("D200:wrong")));

        // With the wrong header stored, the stops request answers null instead of throwing.
        Assert.Null(await _app.Get<IStopService>().GetStopsFromApi("D200"));
    }
}
