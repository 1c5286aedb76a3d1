/*
 * Defines coded enums for stop types, stop statuses, scan types and activity types, with a
 * readable Description on each member. GetDescription reads that text by reflection and falls back
 * to the member name.
 */
using System;
using System.ComponentModel;
using System.Net.Http;

namespace TaldeNo
{
    public class Utils
    {
        /// <summary>
        /// Values are explicit and step by five, so an integer cast to this enum maps to a member
        /// only through these numbers, and renumbering a member changes what existing integers
        /// mean.
        /// </summary>
        public enum StopType
        {
            [Description("Delivery ASN")]
            DeliveryStop = 1,

            [Description("Delivery Qty")]
            DeliveryStopQty = 5,

            [Description("PickuUp ASN")]
            PickuUpStop = 10,

            [Description("PickuUp Qty")]
            PickuUpStopQty = 15,

            [Description("The Pickup portion of a combo stop")]
            ComboPU = 20,

            [Description("The Delivery portion of a combo stop")]
            ComboDel = 25,

            [Description("The Pickup portion of a combo stop that only has a qty and not individual items")]
            ComboPUQtyOnly = 30,

            [Description("The Delivery  portion of a combo stop that only has a qty and not individual items")]
            ComboDelQtyOnly = 35,

            [Description("A drop and pick, AKA Key Stop.  Driver goes by and drops off and picks up items.  They just enter a Qty.  They may have a 0 for both but still go by anyway.")]
            DropPickQty = 40,

            [Description("A drop and pick, AKA Key Stop.  Driver goes by and drops off and picks up items.  They will scan barcodes that are on the items. They may have a 0 qty for both but still go by anyway.")]
            DropPickScan = 45,

            [Description("The stop that is used as the departing stop on a wave ticket.  Each WT should have one and only one of these.")]
            Depart = 50,
            [Description("The stop that is used to trigger the EOD routine, the last stop for each WT.  Each WT should have one and only one of these.")]
            Return = 55
        }

        public enum StopStatus
        {
            [Description("New")]
            New = 10,
            [Description("Existing")]
            Existing = 15,
            [Description("Transmitted")]
            Transmitted = 20,
            [Description("Delivered")]
            Delivered = 30,
            [Description("Stop Exception")]
            StopException = 40,
            [Description("Undelivered")]
            Undelivered = 60
        }

        /// <summary>
        /// Members are not in numeric order: Rejected is 40 and Damaged is 41, though both are
        /// declared after MissingonRoute at 50. Declaration order has no effect, but sorted
        /// listings such as Enum.GetValues put them before MissingonRoute.
        /// </summary>
        public enum ScanTypesFormat
        {
            [Description("Receive Scan")]
            ReceiveScanned = 1,
            [Description("Receive Scan Manual")]
            ReceiveScanManual = 2,
            [Description("Load Scan")]
            LoadScan = 10,
            [Description("Load Scan Manual")]
            LoadScanManual = 11,
            [Description("Delivery Scan")]
            DeliveryScan = 20,
            [Description("Delivery Scan Manual")]
            DeliveryScanManual = 21,
            [Description("Pickup Scan")]
            PickupScan = 30,
            [Description("Pickup Scan Manual")]
            PickupScanManual = 31,
            [Description("Missing on Route")]
            MissingonRoute = 50,
            [Description("Damaged")]
            Damaged = 41,
            [Description("Rejected")]
            Rejected = 40
        }

        public enum ActivityType
        {
            [Description("Login")]
            Login = 1,
            [Description("Logout")]
            Logout = 2,
            [Description("EOD")]
            EOD = 3
        }
        
        /// <summary>
        /// Looks up the public static field named by the value's ToString and returns the text of
        /// its first DescriptionAttribute. For example, StopStatus.StopException finds the field
        /// StopException and returns "Stop Exception". A value with no named member, such as
        /// (StopStatus)99, turns into "99", so GetField returns null and the call throws. A null
        /// argument throws as well.
        /// </summary>
        public static string GetDescription(object enumValue)
        {
            var desc = ((DescriptionAttribute[])enumValue.GetType().GetField(enumValue.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false));

            if (desc.Length == 0)
            {
                // A member without a Description falls back to its own name.
                return enumValue.ToString();
            }
            else
            {
                return desc[0].Description;
            }
        }
    }
}
