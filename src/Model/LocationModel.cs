/*
 * Named place with optional coordinates, mapped to SQLite and JSON under the same names.
 */
using System.Text.Json.Serialization;
using SQLite;

namespace TaldeNo.Model
{
    public partial class Location
    {
        [Column("locationId"), JsonPropertyName("locationId"), PrimaryKey] 
        public int LocationId { get; set; }

        [Column("name"), JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// Longitude and latitude are nullable, so a location may have no coordinates.
        /// </summary>
        [Column("longitude"), JsonPropertyName("longitude")]
        public double? Longitude { get; set; }

        [Column("latitude"), JsonPropertyName("latitude")]
        public double? Latitude { get; set; }
    }
}
