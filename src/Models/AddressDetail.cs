/*
 * Holds one address: street lines, city, state, postal code with suffix and country, plus its
 * geocoded point, place id, location type and bounding box, with the terminals that reference it.
 */
using System;
using System.Collections.Generic;

namespace TaldeNo.Models;

public partial class AddressDetail
{
        public int Id { get; set; }

        public int AddressTypeId { get; set; }

        public string? AddressLine1 { get; set; }

        public string? AddressLine2 { get; set; }

        public string? City { get; set; }

        public string? State { get; set; }

        public string? PostalCode { get; set; }
        public string? PostalCodeSuffix { get; set; }

        public string? Country { get; set; }
        public Decimal? Latitude { get; set; }
        public Decimal? Longitude { get; set; }
        public string? NormalizedAddress { get; set; }
        public string? LocationType { get; set; }

        public string? PlaceId { get; set; }

        /// <summary>
        /// The box is stored as two opposite corners, north-east and south-west; all four values
        /// are nullable and stay null until a geocode fills them.
        /// </summary>
        public decimal? BoundingBoxNeLat { get; set; }

        public decimal? BoundingBoxNeLng { get; set; }

        public decimal? BoundingBoxSwLat { get; set; }

        public decimal? BoundingBoxSwLng { get; set; }

        public DateTime? CreatedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new address has no terminals rather than a null
        /// collection.
        /// </summary>
        public virtual ICollection<TerminalDetail> TerminalDetail { get; set; } = new List<TerminalDetail>();

   
}
