/*
 * An item on a stop, identified by barcode and description, with its scan events.
 */
using System;
using System.Collections.Generic;

namespace TaldeNo.Models;

public partial class ItemDetail
{
      public int Id { get; set; }

      public int? StopDetailId { get; set; }

      public string Barcode { get; set; } = null!;

      public string ItemDescription { get; set; } = null!;

      public DateTime RecordCreated { get; set; }

      public MobileStop? MobileStop { get; set; }


      /// <summary>
      /// A HashSet that starts empty, so a new item has no scan events rather than a null
      /// collection.
      /// </summary>
      public ICollection<ItemScanEvent> ItemScanEvent { get; set; } = new HashSet<ItemScanEvent>();

      public MobileStop StopDetail { get; set; }
      #region Not Mapped Properties
      public bool IsManualChecked { get; set; }

      public bool IsStartManualProcess { get; set; }
      public bool IsLoadScanned { get; set; } = false;

      public bool IsManualItem { get; set; } = false;

      public bool IsUpdatedToServer { get; set; } = false;
      #endregion
}
