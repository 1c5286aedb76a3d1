/*
 * Terminal with a name, barcode and owning location id, mapped to SQLite and JSON; no property is
 * marked as primary key.
 */
using System.Text.Json.Serialization;
using SQLite;


namespace TaldeNo.Model
{
    public partial class Terminal 
    {
        [Column("terminalId"), JsonPropertyName("terminalId")] 
        public int TerminalId { get; set; }

        /// <summary>
        /// MaxLength limits the name column to 50 characters.
        /// </summary>
        [Column("name"), JsonPropertyName("name"), MaxLength(50)]
        public string Name { get; set; }

        [Column("barcode"), JsonPropertyName("barcode")]
        public string Barcode { get; set; }

        [Column("locationId"), JsonPropertyName("locationId")]
        public int LocationId { get; set; }


        public Location Location { get; set; }
    }
}
