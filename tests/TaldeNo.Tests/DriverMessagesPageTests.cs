/*
 * Exercises the driver messages page as D200 against the MobileApiServer store, where seeded
 * message 801, "Please call dispatch", is open and needs a response. Open reaches pages through
 * the current view model's own navigation service. AddMessage puts new messages in the store, and
 * the phone's simulated minute lets the app's pull bring them in. NewMarks counts the NEW marks on
 * screen, which clear as messages are acknowledged. The tests check replies and acknowledgements
 * written back to the store, new messages and gallery photos, and the update cache page holding
 * work back while a message still needs an answer.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using AndroidHost;
using AndroidStandIn;
using MobileApi;
using Plugin.LocalNotification;
using Prism.Navigation;
using TaldeNo.Models;
using TaldeNo.ViewModels;
using TaldeNo.Views;

namespace TaldeNo.Tests;

/// <summary>
/// J16: the driver's messages of the day, their threads, replies, acknowledgements, new messages
/// with photos, and the one-minute pull that marks a new message.
/// </summary>
public class DriverMessagesPageTests
{
    /// <summary>
    /// Read from the store on each use, so the asserts see what the app wrote back.
    /// </summary>
    private static JsonObject Message801 => MobileApiServer.Store.Get("Messages", 801);

    [Fact]
    public void The_days_message_is_listed_as_new_and_a_reply_goes_to_its_thread()
    {
        var phone = SignedIn();
        Open(phone, "DriverMessagesPage");
        Assert.True(phone.Shows("Carla CS"));
        // 801 is not yet acknowledged, so it carries the NEW mark.
        Assert.True(phone.Shows("NEW"));

        phone.Tap("link: Please call dispatch");
        Assert.True(phone.Shows("text: CS"));
        phone.Tap("button (Send)");
        // Send with an empty box only prompts; the single stored reply below proves nothing was
        // posted.
        Assert.Equal("Please enter message", phone.Answer("Okay"));
        phone.Type("Type a message", "Calling now");
        phone.Tap("button (Send)");

        // The reply is stored as from the driver, and replying also sets
        // DriverAcknowledgedDatetime, which clears the NEW mark.
        var reply = Assert.Single(Message801["DriverMessageReplies"]!.AsArray())!;
        Assert.Equal("Calling now true", $"{reply["Message"]} {reply["IsFromDriver"]}");
        Assert.NotNull(Message801["DriverAcknowledgedDatetime"]);
        Assert.False(phone.Shows("NEW"));
        phone.Tap("link: Please call dispatch");
        Assert.True(phone.Shows("text: Calling now"));
    }

    [Fact]
    public void A_notice_reaches_the_open_page_at_the_minute_pull_and_is_acknowledged()
    {
        var phone = SignedIn();
        Open(phone, "DriverMessagesPage");
        var notice = AddMessage(requiresResponse: false, "Gate 4 is closed today.");
        // The notice sits only on the server until the page's next pull.
        Assert.False(phone.Shows("Gate 4"));

        phone.Do("wait 60");
        // After the minute's pull both 801 and the notice are marked NEW, and the newer notice is
        // listed before 801.
        Assert.Equal(2, NewMarks(phone));
        Assert.True(phone.Number("Gate 4") < phone.Number("Please call dispatch"));
        phone.Tap("link: Gate 4");
        phone.Tap("button (Acknowledge)");

        var stored = MobileApiServer.Store.Get("Messages", notice)!;
        // Acknowledging a notice that needs no response sets StatusId 2 and the time, leaving only
        // 801 marked.
        Assert.Equal(2, MobileApiStore.Int(stored["StatusId"]));
        Assert.NotNull(stored["DriverAcknowledgedDatetime"]);
        Assert.Equal(1, NewMarks(phone));
    }

    [Fact]
    public void A_new_message_goes_with_a_photo_from_the_camera()
    {
        var phone = SignedIn();
        Open(phone, "DriverMessagesPage");

        phone.Tap("link: =");
        phone.Tap("link: Send New Message");
        // Tapping the camera with no text is refused like an empty Send; after typing, the same
        // tap sends the message with a photo.
        phone.Tap("camera.png");
        Assert.Equal("Please enter message", phone.Answer("Okay"));
        phone.Type("Type a message", "Flat tire on truck 12");
        phone.Tap("camera.png");

        // The only message other than 801 is the one just sent; DriverDetailId 2 is the driver
        // detail that AddMessage also uses for D200.
        var sent = MobileApiServer.Store.All("Messages").Single(m => MobileApiStore.Int(m["Id"]) != 801);
        Assert.Equal("Flat tire on truck 12 2", $"{sent["Message"]} {sent["DriverDetailId"]}");
        Assert.NotNull(Assert.Single(sent["DriverMessageImages"]!.AsArray())!["ServerPathName"]);
        Assert.True(phone.Shows("link: Flat tire on truck 12"));
    }

    [Fact]
    public void A_photo_from_the_gallery_joins_an_open_thread()
    {
        var phone = SignedIn();
        Open(phone, "DriverMessagesPage");

        phone.Tap("link: Please call dispatch");
        phone.Tap("attach.png");

        // A gallery photo attached inside the open thread is stored on 801.
        Assert.Single(Message801["DriverMessageImages"]!.AsArray());
    }

    [Fact]
    public void The_minute_pull_finds_a_new_message_and_work_waits_for_it()
    {
        // With 801 already answered, the message added below is the only one waiting for a
        // response.
        var phone = SignedIn(answered: true);
        var stop = new MobileStop { stop_event_id = 5001 };
        // The stop is passed as a navigation parameter, so a later check can see that Back returns
        // the same object.
        Open(phone, "UpdateCachePage", new NavigationParameters { { "stop", stop } });
        Assert.False(phone.Shows("New message from the CS team"));

        var message = AddMessage(requiresResponse: true, "Call the office about stop 5001.");
        phone.Do("wait 60");

        // The pull raises a local notification as well as the banner on the page.
        Assert.Contains(LocalNotificationCenter.Current.Shown, n => n.Description.StartsWith("New message is received from the CS team"));
        Assert.True(phone.Shows("New message from the CS team"));
        phone.Tap("button (Update Now)");
        // Update Now is blocked while a message that needs a response is still open.
        Assert.Equal("Please respond to open message requests before continuing", phone.Answer("Okay"));
        phone.Tap("link: =");
        phone.Tap("link: Messages");
        Assert.IsType<DriverMessagesPage>(phone.Page);
        phone.Tap("button (Back)");
        // Back from the messages page restores the very stop instance that was passed in, not an
        // equal copy.
        Assert.Same(stop, ((UpdateCacheViewModel)phone.Page.BindingContext).Stop);

        // Acknowledged, with a reply the driver has not read, before a notice already handled.
        MobileApiServer.Store.Update("Messages", message, m => { m["DriverAcknowledgedDatetime"] = DateTime.Now.ToString("s"); m["DriverMessageReplies"] = new JsonArray(new JsonObject { ["Message"] = "Moved to 3 PM", ["ReadByDriver"] = false }); });
        var notice = AddMessage(requiresResponse: false, "Gate 4 is closed today.");
        MobileApiServer.Store.Update("Messages", notice, m => m["DriverAcknowledgedDatetime"] = DateTime.Now.ToString("s"));
        phone.Do("wait 60");
        // With the message acknowledged but carrying an unread reply, and the newer notice
        // acknowledged too, the banner still shows after the next pull.
        Assert.True(phone.Shows("New message from the CS team"));
    }

    /// <summary>
    /// D200 signed in; answered: message 801 was already answered and closed.
    /// </summary>
    private static Phone SignedIn(bool answered = false)
    {
        var phone = PhoneSteps.Start();
        if (answered)
            MobileApiServer.Store.Update("Messages", 801, m => { m["StatusId"] = 2; m["DriverAcknowledgedDatetime"] = DateTime.Now.ToString("s"); });
        phone.SignIn("D200", "pass200");
        return phone;
    }

    /// <summary>
    /// Opens a page from the current page's view model, as its buttons do.
    /// </summary>
    private static void Open(Phone phone, string page, INavigationParameters parameters = null)
    {
        // NavigationService is a non-public instance property of BaseViewModel and is read by
        // reflection; if it were renamed, GetProperty would give null and this line would throw.
        var navigation = (INavigationService)typeof(BaseViewModel).GetProperty("NavigationService", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(phone.Page.BindingContext);
        // A null parameters argument becomes an empty NavigationParameters; the dispatcher runs
        // until idle so the new page is in place on return.
        AndroidDevice.Dispatcher.RunUntilIdle(() => navigation.NavigateAsync(page, parameters ?? new NavigationParameters()));
    }

    /// <summary>
    /// Counts rendered lines that end in "text: NEW".
    /// </summary>
    private static int NewMarks(Phone phone) => phone.Render().Split('\n').Count(l => l.EndsWith("text: NEW"));

    /// <summary>
    /// A message of the day from the CS team, created later than the seed's message of 08:00.
    /// </summary>
    private static int AddMessage(bool requiresResponse, string text)
    {
        // Store.Add returns the stored object with its new Id, which is read back as an int; a
        // CreatedAtUtc of 23:00 today puts it after the seeded 08:00 message.
        return MobileApiStore.Int(MobileApiServer.Store.Add("Messages", new JsonObject
        {
            ["MessageDate"] = DateTime.Now.ToString("s"), ["DriverDetailId"] = 2, ["UserDetailId"] = 7, ["UserName"] = "Carla CS", ["StatusId"] = 1, ["Message"] = text,
            ["RequiresResponse"] = requiresResponse, ["CreatedAtUtc"] = DateTime.Today.AddHours(23).ToString("s"), ["DriverMessageReplies"] = new JsonArray(), ["DriverMessageImages"] = new JsonArray()
        })["Id"])!.Value;
    }
}
