/*
 * One scan of an item: which item, stop, stop event and driver, scan type, time, position, barcode
 * and note.
 */
using System;

namespace TaldeNo.Models;

public partial class ItemScanEvent
{
      public int Id { get; set; }

      public int ItemDetailId { get; set; }

      public int? StopDetailId { get; set; }

      public int ScanTypeId { get; set; }

      public DateTime? ScanDatetime { get; set; }
      public string ScanNote { get; set; }

      public int? DriverId { get; set; }

      /// <summary>
      /// The barcode is stored again on the event, so a scan carries its code without loading
      /// ItemDetail.
      /// </summary>
      public string Barcode { get; set; }
      public decimal? GeoLong { get; set; }

      public decimal? GeoLAt { get; set; }

      public DateTime? RecordCreated { get; set; }

      public int? StopEventId { get; set; }

      public ItemDetail ItemDetail { get; set; }

      public Utils.ScanTypesFormat? ScanType { get; set; }

      public MobileStop StopDetail { get; set; }

      /// <summary>
      /// Both flags are nullable, giving three states: true, false or not set.
      /// </summary>
      public bool? IsServerUpdated { get; set; }
      public bool? IsUpdateItemStatus { get; set; }


}
