/*
 * One GPS fix for a driver with the device's local time, an optional manifest id and a required
 * UTC creation time.
 */
using System;

namespace TaldeNo.Models;

public partial class GpsLoggingData
{
    public int Id { get; set; }

    public int DriverId { get; set; }

    public decimal? GeoLat { get; set; }

    public decimal? GeoLong { get; set; }

    public DateTime? DeviceLocalTime { get; set; }

    public int? DriverManifestId { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
