using System.Collections.Generic;

namespace TaldeNo.Models;

public partial class DriverMessageStatusLookup
{
      public int Id { get; set; }

      /// <summary>
      /// Status code, separate from the row key Id.
      /// </summary>
      public int StatusId { get; set; }

      public string StatusDescription { get; set; }

      public virtual ICollection<DriverMessageDetail> DriverMessageDetail { get; set; } = new List<DriverMessageDetail>();
}

/// <summary>
/// Status codes of a driver message; the lookup's StatusId holds the same values.
/// </summary>
public enum DriverMessagesStatus
{
      New = 1,
      Closed = 2
}
