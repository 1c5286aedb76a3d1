/*
 * Status row that holds only its description.
 */
using System.Text.Json.Serialization;
using SQLite;

namespace TaldeNo.Model
{
    public partial class Status 
    {
        /// <summary>
        /// The description text serves as the primary key.
        /// </summary>
        [Column("statusDesc"), JsonPropertyName("statusDesc"), PrimaryKey]
        public string StatusDesc { get; set; }
    }
}
