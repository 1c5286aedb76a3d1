/*
 * Calls the message methods of IDriverMessagesService against the server, signed in as D200 before
 * each test. D200's messages are listed with GetDriverMessageList(2), and seeded message 801 is
 * among them. The tests check 801's fields and show that a reply and a photo join its thread. A
 * later update with StatusId 2 closes 801 without losing that reply or photo. A new message posted
 * with a photo reads back with ids given by the server.
 */
using TaldeNo.Models;
using TaldeNo.Services;

namespace TaldeNo.Tests;

public class MessageTests : IAsyncLifetime
{
    private readonly ServiceLayer _app = new(networkOn: true);

    private IDriverMessagesService Messages => _app.Get<IDriverMessagesService>();

    public Task InitializeAsync() => _app.SignIn("D200", "pass200");

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task Todays_message_from_the_cs_team_is_read()
    {
        var message = Assert.Single(await Messages.GetDriverMessageList(2));

        // 801 comes from user 7, needs a response and is open with StatusId 1.
        Assert.Equal("801 7 True 1", $"{message.Id} {message.UserDetailId} {message.RequiresResponse} {message.StatusId}");
    }

    [Fact]
    public async Task A_reply_and_a_photo_join_the_thread_and_the_acknowledge_closes_it()
    {
        var reply = new DriverMessageReplies { DriverMessageDetailId = 801, Message = "Calling now", IsFromDriver = true, ReadByDriver = true, CreatedAtLocal = DateTime.Now, CreatedAtUtc = DateTime.UtcNow };
        // The reply goes in through UpdateDriverMessageStatus on a detail that carries only the id
        // and the reply.
        Assert.NotNull(await Messages.UpdateDriverMessageStatus(new DriverMessageDetail { Id = 801, DriverMessageReplies = { reply } }));
        Assert.NotNull(await Messages.AddDriverMessageImage(new DriverMessageImages { PathName = _app.Photo(), DriverNumber = "D200", DriverMessageDetailId = 801 }));
        // This update sends no replies or images, yet 801 keeps both afterwards.
        Assert.NotNull(await Messages.UpdateDriverMessageStatus(new DriverMessageDetail { Id = 801, DriverAcknowledgedDatetime = DateTime.Now, StatusId = 2 }));

        var message = Assert.Single(await Messages.GetDriverMessageList(2));
        var stored = Assert.Single(message.DriverMessageReplies);
        // The reply gets a positive id when it is saved.
        Assert.True(stored.Id > 0);
        Assert.Equal("Calling now", stored.Message);
        Assert.Single(message.DriverMessageImages);
        Assert.Equal("2 True Please call dispatch before your first delivery.", $"{message.StatusId} {message.RequiresResponse} {message.Message}");
    }

    [Fact]
    public async Task A_new_message_with_a_photo_is_posted_and_read_back()
    {
        var sent = await Messages.AddDriverMessage(new DriverMessageDetail
        {
            StatusId = 1, MessageDate = DateTime.Now, Message = "Flat tire on truck 12", MessageSourceTypeId = 1, MessageTypeId = 2, DriverDetailId = 2,
            CreatedAtLocal = DateTime.Now, CreatedAtUtc = DateTime.UtcNow, DriverMessageImages = { new DriverMessageImages { PathName = _app.Photo(), DriverNumber = "D200" } }
        });

        Assert.True(sent.Id > 0);
        var read = (await Messages.GetDriverMessageList(2)).Single(m => m.Id == sent.Id);
        Assert.Equal("Flat tire on truck 12", read.Message);
        Assert.True(Assert.Single(read.DriverMessageImages).Id > 0);
    }
}
