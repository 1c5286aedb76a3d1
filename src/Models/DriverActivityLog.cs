/*
 * One driver activity entry: who it concerns (driver number, driver and manifest ids), when
 * (login, activity and creation times), where (GeoLat, GeoLong) and the device's app, OS and phone
 * details.
 */
using System;

namespace TaldeNo.Models;

public partial class DriverActivityLog
{
    /// <summary>
    /// Only Id and DriverNumber are non-nullable, so an entry can be stored with any subset of the
    /// other fields filled.
    /// </summary>
    public int Id { get; set; }

    public string DriverNumber { get; set; } = null!;

    public DateTime? LoginDatetime { get; set; }

    public decimal? GeoLong { get; set; }

    public decimal? GeoLat { get; set; }

    public bool? IsActive { get; set; }

    public string? PhoneNumber { get; set; }

    public string? EodNotes { get; set; }

    public int? ActivityType { get; set; }

    public DateTime? RecordCreated { get; set; }

    public string? RecordNote { get; set; }

    public string? AppVersion { get; set; }

    public string? OsVersion { get; set; }

    public string? PhoneManf { get; set; }

    public string? PhoneModel { get; set; }

    public string? PhoneName { get; set; }

    public string? DevicePhoneNumber { get; set; }

    public DateTime? ActivityDatetime { get; set; }

    public int? DriverDetailId { get; set; }

    public int? DriverManifestId { get; set; }
}
