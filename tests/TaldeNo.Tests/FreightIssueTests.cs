/*
 * Calls the freight issue methods of IDriverMessagesService against the server with the network
 * on, signed in as T500 before each test. Seeded issues for driver detail 4 are 601, read with
 * status 0, and 602, read with status 1. The tests read the issues by status, fill the status and
 * terminal pickers, and add an issue with a note, a barcode and a photo. They then close that
 * issue with a second note and photo, and delete a pro number from an issue.
 */
using TaldeNo.Models;
using TaldeNo.Services;

namespace TaldeNo.Tests;

public class FreightIssueTests : IAsyncLifetime
{
    private readonly ServiceLayer _app = new(networkOn: true);

    private IDriverMessagesService Issues => _app.Get<IDriverMessagesService>();

    /// <summary>
    /// xUnit awaits InitializeAsync before each test, so every call runs signed in.
    /// </summary>
    public Task InitializeAsync() => _app.SignIn("T500", "term500");

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task Issues_are_read_by_status()
    {
        Assert.Equal(601, Assert.Single(await Issues.GetUnknownFreightIssueList(4, 0)).Id);
        Assert.Equal(602, Assert.Single(await Issues.GetUnknownFreightIssueList(4, 1)).Id);
        // Status -1 returns both issues, open and closed.
        Assert.Equal(2, (await Issues.GetUnknownFreightIssueList(4, -1)).Count);
    }

    [Fact]
    public async Task The_status_and_terminal_pickers_are_filled()
    {
        Assert.Equal(["Open", "Closed"], (await Issues.GetUnknownFreightIssueStatus()).Select(s => s.StatusDescription));
        Assert.Equal(["Portland Terminal", "Seattle Terminal"], (await _app.Get<IStopService>().GetTerminals(4)).Select(t => t.Name));
    }

    [Fact]
    public async Task A_new_issue_is_added_then_closed_with_a_second_photo()
    {
        var issue = await Issues.AddUnknownFreightIssue(new UnknownFreightIssue
        {
            TerminalLocatedId = 2, DriverDetailId = 4, CreatedAt = DateTime.UtcNow,
            UnknownFreightNotes = [new() { NoteText = "Crate with no label", DriverDetailId = 4, CreatedAt = DateTime.UtcNow }],
            UnknownFreightBarcode = [new() { BarcodeTypeId = 1, BarcodeValue = "555000111" }],
            UnknownFreightImage = [new() { PathName = _app.Photo(), DriverNumber = "T500" }]
        });
        Assert.True(issue.Id > 0);

        issue.Status = 1;
        issue.UnknownFreightNotes.Add(new() { IssueId = issue.Id, NoteText = "Matched, closing", DriverDetailId = 4, CreatedAt = DateTime.UtcNow });
        // The image list is replaced with only the new photo, yet two images read back, so the
        // update adds to the stored images.
        issue.UnknownFreightImage = [new() { PathName = _app.Photo(), DriverNumber = "T500" }];
        Assert.NotNull(await Issues.UpdateUnknownFreightIssueStatus(issue));

        var read = (await Issues.GetUnknownFreightIssueList(4, 1)).Single(i => i.Id == issue.Id);
        Assert.Equal(["Crate with no label", "Matched, closing"], read.UnknownFreightNotes.Select(n => n.NoteText));
        Assert.Equal(2, read.UnknownFreightImage.Count);
        Assert.Equal("555000111", Assert.Single(read.UnknownFreightBarcode).BarcodeValue);
    }

    [Fact]
    public async Task A_pro_number_is_deleted_from_its_issue()
    {
        // DeletePiece returns true, and issue 601 is then left with no barcodes.
        Assert.True(await Issues.DeletePiece(new UnknownFreightBarcode { Id = 701, IssueId = 601, BarcodeTypeId = 1, BarcodeValue = "123456789" }));

        Assert.Empty(Assert.Single(await Issues.GetUnknownFreightIssueList(4, 0)).UnknownFreightBarcode);
    }
}
