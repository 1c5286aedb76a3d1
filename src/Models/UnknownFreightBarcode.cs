namespace TaldeNo.Models;

/// <summary>
/// A pro number (type 1) or other barcode (type 2) scanned for a freight issue.
/// </summary>
public partial class UnknownFreightBarcode
{
    public int Id { get; set; }

    public int IssueId { get; set; }

    public int BarcodeTypeId { get; set; }

    public string BarcodeValue { get; set; }

    /// <summary>
    /// Set once a queued delete has reached the server.
    /// </summary>
    public bool IsUpdatedToServer { get; set; }
}
