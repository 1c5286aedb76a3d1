using System.Collections.Generic;

namespace TaldeNo.Models;

public partial class DriverMessageSourceTypes
{
      public int Id { get; set; }

      /// <summary>
      /// Source code that DriverMessageDetail.MessageSourceTypeId points to.
      /// </summary>
      public int MessageSourceId { get; set; }

      public string SourceDescription { get; set; } = null!;

      public virtual ICollection<DriverMessageDetail> DriverMessageDetail { get; set; } = new List<DriverMessageDetail>();
}

/// <summary>
/// Where a message comes from; the lookup's MessageSourceId holds the same values.
/// </summary>
public enum DriverMessageSource
{
      DORVEFEN = 1
}
