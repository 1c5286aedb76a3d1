/*
 * A message to or from a driver, with its status, type, source, acknowledgement time and place,
 * and UTC and local creation times.
 */
using System;
using System.Collections.Generic;

namespace TaldeNo.Models;

public partial class DriverMessageDetail
{
      public int Id { get; set; }

      public DateTime MessageDate { get; set; }

      public DateTime? DriverAcknowledgedDatetime { get; set; }

      public decimal? DriverAcknowledgedGeoLong { get; set; }

      public decimal? DriverAcknowledgedGeoLat { get; set; }

      public int DriverDetailId { get; set; }
      /// <summary>
      /// The three ids pair with the MessageSourceType, MessageType and Status navigation
      /// properties.
      /// </summary>
      public int MessageSourceTypeId { get; set; }

      public int MessageTypeId { get; set; }

      public int? UserDetailId { get; set; }

      /// <summary>
      /// DriverMessagesStatus uses the same codes here: New is 1, Closed is 2.
      /// </summary>
      public int StatusId { get; set; }

      public string Message { get; set; }

      public DateTime CreatedAtUtc { get; set; }
      public DateTime CreatedAtLocal { get; set; }

      public DateTime? UpdatedAtUtc { get; set; }
      /// <summary>
      /// DriverName through MessageTypeDescription, RequiresResponse, RepliesCount and IsNewMessage
      /// repeat or summarise data the navigation properties also reach, so a message can be shown
      /// without loading them.
      /// </summary>
      public string DriverName { get; set; }
      public string UserName { get; set; }
      public string SourceDescription { get; set; }
      public string StatusDescription { get; set; }

      public string MessageTypeDescription { get; set; }
      public bool RequiresResponse { get; set; }

      public int RepliesCount { get; set; }
      public bool IsNewMessage { get; set; }
      /// <summary>
      /// Images and replies start as empty lists, so code can add to them or count them on a new
      /// message without a null check.
      /// </summary>
      public virtual ICollection<DriverMessageImages> DriverMessageImages { get; set; } = new List<DriverMessageImages>();

      public virtual ICollection<DriverMessageReplies> DriverMessageReplies { get; set; } = new List<DriverMessageReplies>();

      /// <summary>
      /// DriverDetail and Status are non-nullable but start as null until assigned.
      /// </summary>
      public virtual DriverDetail DriverDetail { get; set; } = null!;

      public virtual DriverMessageSourceTypes? MessageSourceType { get; set; }

      public virtual DriverMessageTypes? MessageType { get; set; }
      public virtual DriverMessageStatusLookup Status { get; set; } = null!;
}
