using System;
using System.Collections.Generic;
using System.Linq;

namespace TaldeNo.Models;

/// <summary>
/// A terminal's report of freight or paperwork that could not be matched, with its photos, notes
/// and the pro numbers and barcodes scanned for it.
/// </summary>
public partial class UnknownFreightIssue
{
    /// <summary>
    /// Zero until the server has stored the issue.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Status code from the freight issue status lookup; above zero the issue is closed.
    /// </summary>
    public int Status { get; set; }

    public int? TerminalLocatedId { get; set; }

    public int DriverDetailId { get; set; }

    public DateTime CreatedAt { get; set; }

    public List<UnknownFreightImage> UnknownFreightImage { get; set; } = new List<UnknownFreightImage>();

    public List<UnknownFreightNotes> UnknownFreightNotes { get; set; }

    public List<UnknownFreightBarcode> UnknownFreightBarcode { get; set; } = new List<UnknownFreightBarcode>();

    /// <summary>
    /// Flattened descriptions the server fills for the issue list.
    /// </summary>
    public string StatusDescription { get; set; }

    public string TerminalName { get; set; }

    /// <summary>
    /// The text of the issue's last note, shown in the issue list.
    /// </summary>
    public string LatestNote => UnknownFreightNotes?.LastOrDefault()?.NoteText;

    #region Not Mapped Properties

    /// <summary>
    /// Which kind of code the scan page adds: 1 pro numbers, 2 other barcodes.
    /// </summary>
    public int BarcodeTypes { get; set; }

    public bool IsUpdatedToServer { get; set; }

    #endregion
}
