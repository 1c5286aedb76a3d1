using System;

namespace TaldeNo.Models;

/// <summary>
/// One note in a freight issue's history.
/// </summary>
public partial class UnknownFreightNotes
{
    public int IssueId { get; set; }

    public string NoteText { get; set; }

    public int DriverDetailId { get; set; }

    public DateTime CreatedAt { get; set; }
}
