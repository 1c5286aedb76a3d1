/*
 * A lookup of driver message types, each with a code, description and flags for whether it needs a
 * response and whether portal users see it.
 */
using System.Collections.Generic;

namespace TaldeNo.Models;

public partial class DriverMessageTypes
{
      /// <summary>
      /// Message type of a message the driver writes.
      /// </summary>
      public const int DriverMessage = 1;

      public int Id { get; set; }

      /// <summary>
      /// The code a message's MessageTypeId refers to, separate from the row Id.
      /// </summary>
      public int MessageTypeId { get; set; }

      public string TypeDescription { get; set; }
      public bool RequiresResponse { get; set; }
      public bool PortalUserVisible { get; set; }
      public virtual ICollection<DriverMessageDetail> DriverMessageDetail { get; set; } = new List<DriverMessageDetail>();
}
