/*
 * Driver record mapped both to a SQLite table and to JSON, with matching camelCase column and
 * property names, plus navigation objects for its status, location and terminals that carry no
 * column attribute.
 */
using System.Text.Json.Serialization;
using SQLite;

namespace TaldeNo.Model
{
    public partial class Driver
    {
        /// <summary>
        /// First name alone is the primary key, so rows are keyed by first name.
        /// </summary>
        [Column("firstName"), JsonPropertyName("firstName"), PrimaryKey]
        public string FirstName { get; set; }

        [Column("lastName"), JsonPropertyName("lastName")]
        public string LastName { get; set; }

        [Column("phoneNumber"), JsonPropertyName("phoneNumber")]
        public string PhoneNumber { get; set; }

        [Column("statusId"), JsonPropertyName("statusId")]
        public int StatusId { get; set; }

        [Column("statusDesc"), JsonPropertyName("statusDesc")]
        public string StatusDesc { get; set; }

        /// <summary>
        /// Nullable, unlike the terminal ids; a null never equals Terminal.LocationId, so such a
        /// driver is grouped under ENROUTE.
        /// </summary>
        [Column("locationId"), JsonPropertyName("locationId")]
        public int? LocationId { get; set; }

        [Column("locatedTerminalId"), JsonPropertyName("locatedTerminalId")]
        public int LocatedTerminalId { get; set; }

        [Column("terminalId"), JsonPropertyName("terminalId")]
        public int TerminalId { get; set; }

        [Column("destinationTerminalId"), JsonPropertyName("destinationTerminalId")]
        public int DestinationTerminalId { get; set; }

        // Foreign key navigation
        public Status Status { get; set; }
        public Location Location { get; set; }
        public Terminal LocatedTerminal { get; set; }
        public Terminal Terminal { get; set; }
        public Terminal DestinationTerminal { get; set; }
    }
}
