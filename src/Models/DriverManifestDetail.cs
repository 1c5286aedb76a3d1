/*
 * A driver manifest: number, date, who manifested it and when, assigned driver, short code and
 * status, route on and off times, open and closed delivery and pickup stop counts, and positions
 * at route open and close.
 */
using System;

namespace TaldeNo.Models;

public partial class DriverManifestDetail
{
        public int Id { get; set; }
        public bool Active { get; set; }

        public int StatusId { get; set; }
    public string ManifestNumber { get; set; }
    public DateTime ManifestedAtDateTime { get; set; }

    public DateTime ManifestDate { get; set; }
    public string ManifestedBy { get; set; }
    public int? AssignedDriverId { get; set; }

    public string ShortCode { get; set; }

    public string Description { get; set; }
        /// <summary>
        /// IsSelect and IsVisible are plain flags on the manifest; IsSelect starts false and
        /// nothing here sets either.
        /// </summary>
        public bool IsSelect { get; set; } = false;

        public bool IsVisible { get; set; }
    /// <summary>
    /// The route times, stop counts and positions are nullable and stay null until set.
    /// </summary>
    public DateTime? OnRouteDateTime { get; set; }
    public DateTime? OffRouteDateTime { get; set; }
    public int? OpenDelStops { get; set; }
    public int? ClosedDelStops { get; set; }
    public int? OpenPuStops { get; set; }
    public int? ClosedPuStops { get; set; }
    public decimal? OpenRouteGeoLong { get; set; }
    public decimal? OpenRouteGeoLat { get; set; }
    public decimal? ClosedRouteGeoLong { get; set; }
    public decimal? ClosedRouteGeoLat { get; set; }
}
