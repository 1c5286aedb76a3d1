namespace TaldeNo.Models;

/// <summary>
/// A stop as the pages show it: every field of the stop, with the group totals, shortened texts
/// and headings worked out for display.
/// </summary>
public class MobileStopViewModel : MobileStop
{
    /// <summary>
    /// Totals of the pickup group the stop belongs to.
    /// </summary>
    public int TotalPickupStops { get; set; }

    public int TotalPickupPcs { get; set; }

    public int TotalPickupPallets { get; set; }

    /// <summary>
    /// Pickup texts cut to 25 characters for the list.
    /// </summary>
    public string PickupShipmentShortDescription { get; set; }

    public string PickupShipmentShortNotes { get; set; }

    public string PickupShortNotes { get; set; }

    public int ItemsCount { get; set; }

    public string PodPaperworkPhotoCountDetails { get; set; }

    public string StopHeaderDescription { get; set; }

    /// <summary>
    /// The stop's address on one line: the pickup address for a pickup, else the delivery address.
    /// </summary>
    public string AddressInfo => IsPickup == true
        ? JoinAddress(PickupAddress1, PickupAddress2, PickupCity, PickupState, PickupZipCode)
        : JoinAddress(Address1, Address2, City, State, ZipCode);

    private static string JoinAddress(string line1, string line2, string city, string state, string zipCode)
    {
        return string.Join(", ", new[] { line1, line2, city, $"{state} {zipCode}".Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }
}
