/*
 * One reply in a driver message thread, with the author side, read flags, driver position and
 * optional local and server attachment paths.
 */
using System;

namespace TaldeNo.Models;

public partial class DriverMessageReplies
{
      public int Id { get; set; }

      public int DriverMessageDetailId { get; set; }

      public decimal? DriverGeoLong { get; set; }

      public decimal? DriverGeoLat { get; set; }

      public string Message { get; set; }

      /// <summary>
      /// True for a reply written by the driver; otherwise it came from the portal user named by
      /// UserDetailId.
      /// </summary>
      public bool IsFromDriver { get; set; }

      /// <summary>
      /// Each side has its own nullable read flag, so a reply can be read by one side and unread by
      /// the other.
      /// </summary>
      public bool? ReadByPortalUser { get; set; }

      public bool? ReadByDriver { get; set; }

      public int? UserDetailId { get; set; }

      public DateTime CreatedAtUtc { get; set; }
      public DateTime CreatedAtLocal { get; set; }
      public string PathName { get; set; }

      public string ServerPathName { get; set; }

      public virtual DriverMessageDetail DriverMessageDetail { get; set; } = null!;
}
