using System;
using System.Collections.Generic;

namespace TaldeNo.Models;

/// <summary>
/// Mobile stop detail model
/// </summary>
public class MobileStop
{

    #region Public Methods

    /// <summary>
    /// Clone the shallow copy object
    /// </summary>
    /// <returns>Object</returns>
    public object Clone()
    {
        // MemberwiseClone copies every field as is, so the clone shares its MobileImages,
        // ItemDetail, ItemScanEvent and ExceptionCodeNavigation instances with the source. Adding
        // or removing an image through the clone changes the original's collection too. Value
        // fields such as the counts, dates and nullable flags are copied, so editing them on the
        // clone leaves the source untouched. The return type is object, so callers must cast back
        // to MobileStop.
        return MemberwiseClone();
    }

    #endregion

    #region Constructor

    /// <summary>
    /// Default constructor
    /// </summary>
    public MobileStop()
    {
        // MobileImages starts as an empty set so callers can add images without a null check.
        // ItemDetail and ItemScanEvent are not created here and stay null until assigned, so code
        // that reads them must check for null first. A HashSet compares by reference unless
        // MobileImages overrides equality, so two image objects with the same Id are kept as
        // separate entries.
        MobileImages = new HashSet<MobileImages>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets Id
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets stop_event_id
    /// </summary>
    public int stop_event_id { get; set; }

    /// <summary>
    /// Gets or sets DeliverySyncDate
    /// </summary>
    public DateTime? DeliverySyncDate { get; set; }

    /// <summary>
    /// Gets or sets SyncTryingDate
    /// </summary>
    public DateTime? SyncTryingDate { get; set; }

    /// <summary>
    /// Gets or sets SyncTryingCount
    /// </summary>
    public int SyncTryingCount { get; set; }

    /// <summary>
    /// Gets or sets ServerSyncDetails
    /// </summary>
    public string ServerSyncDetails { get; set; }

    /// <summary>
    /// Gets or sets ServerSyncDetailsColor
    /// </summary>
    public string ServerSyncDetailsColor { get; set; }

    /// <summary>
    /// Gets or sets MainStopsId
    /// </summary>
    public int? MainStopsId { get; set; }

    /// <summary>
    /// Gets or sets DriverName
    /// </summary>
    public string DriverName { get; set; }

    /// <summary>
    /// Gets or sets Manifest
    /// </summary>
    public string Manifest { get; set; }

    /// <summary>
    /// Gets or sets Accessorial
    /// </summary>
    public string Accessorial { get; set; }

    /// <summary>
    /// Gets or sets AreaName
    /// </summary>
    public string AreaName { get; set; }

    /// <summary>
    /// Gets or sets Stop
    /// </summary>
    public int? Stop { get; set; }

    /// <summary>
    /// Gets or sets ProLabelNumber
    /// </summary>
    public string ProLabelNumber { get; set; }

    /// <summary>
    /// Gets or sets StopName
    /// </summary>
    public string StopName { get; set; }

    /// <summary>
    /// Gets or sets Address1
    /// </summary>
    public string Address1 { get; set; }

    /// <summary>
    /// Gets or sets Address2
    /// </summary>
    public string Address2 { get; set; }

    /// <summary>
    /// Gets or sets City
    /// </summary>
    public string City { get; set; }

    /// <summary>
    /// Gets or sets State
    /// </summary>
    public string State { get; set; }

    /// <summary>
    /// Gets or sets ZipCode
    /// </summary>
    public string ZipCode { get; set; }

    /// <summary>
    /// Gets or sets PhoneNumber
    /// </summary>
    public string PhoneNumber { get; set; }

    /// <summary>
    /// Gets or sets Contact
    /// </summary>
    public string Contact { get; set; }

    /// <summary>
    /// Gets or sets ConsigneeReference
    /// </summary>
    public string ConsigneeReference { get; set; }

    /// <summary>
    /// Gets or sets ShipperName
    /// </summary>
    public string ShipperName { get; set; }

    /// <summary>
    /// Gets or sets ShipmentDescription
    /// </summary>
    public string ShipmentDescription { get; set; }

    /// <summary>
    /// Gets or sets ShipmentShortDescription
    /// </summary>
    public string ShipmentShortDescription { get; set; }

    /// <summary>
    /// Gets or sets ShipersReference
    /// </summary>
    public string ShipersReference { get; set; }

    /// <summary>
    /// Gets or sets ShipperId
    /// </summary>
    public long? ShipperId { get; set; }

    /// <summary>
    /// Gets or sets DefaultStopNote
    /// </summary>
    public string DefaultStopNote { get; set; }

    /// <summary>
    /// Gets or sets RequestedDeliveryDateTime
    /// </summary>
    public DateTime RequestedDeliveryDateTime { get; set; }

    /// <summary>
    /// Gets or sets ReqDelPcs
    /// </summary>
    public int? ReqDelPcs { get; set; }

    /// <summary>
    /// Gets or sets Weight
    /// </summary>
    public decimal? Weight { get; set; }

    /// <summary>
    /// Gets or sets ReqDelPallets
    /// </summary>
    public int? ReqDelPallets { get; set; }

    /// <summary>
    /// Gets or sets Hazmat
    /// </summary>
    public string Hazmat { get; set; }

    /// <summary>
    /// Gets or sets ShipmentNotes
    /// </summary>
    public string ShipmentNotes { get; set; }

    /// <summary>
    /// Gets or sets ShipmentShortNotes
    /// </summary>
    public string ShipmentShortNotes { get; set; }

    /// <summary>
    /// Gets or sets ActualDeliveryDatetime
    /// </summary>
    public DateTime? ActualDeliveryDatetime { get; set; }

    /// <summary>
    /// Gets or sets ArriveTime
    /// </summary>
    public DateTime? ArriveTime { get; set; }

    /// <summary>
    /// Gets or sets DepartTime
    /// </summary>
    public DateTime? DepartTime { get; set; }

    /// <summary>
    /// Gets or sets EventDateTime
    /// </summary>
    public DateTime? EventDateTime { get; set; }

    /// <summary>
    /// Gets or sets RecievedBy
    /// </summary>
    public string RecievedBy { get; set; }

    /// <summary>
    /// Gets or sets ShipmentStatus
    /// </summary>
    public string ShipmentStatus { get; set; }

    /// <summary>
    /// Gets or sets ShipmentCondition
    /// </summary>
    public string ShipmentCondition { get; set; }

    /// <summary>
    /// Gets or sets DeliveryNotes
    /// </summary>
    public string DeliveryNotes { get; set; }

    /// <summary>
    /// Gets or sets DeliveryShortNotes
    /// </summary>
    public string DeliveryShortNotes { get; set; }

    /// <summary>
    /// Gets or sets ActualDelPallets
    /// </summary>
    public int? ActualDelPallets { get; set; }

    /// <summary>
    /// Gets or sets ActualDelPcs
    /// </summary>
    public int? ActualDelPcs { get; set; }

    /// <summary>
    /// Gets or sets DriverDetailId
    /// </summary>
    public int? DriverDetailId { get; set; }

    /// <summary>
    /// Gets or sets DriverNumber
    /// </summary>
    public string DriverNumber { get; set; }

    /// <summary>
    /// Gets or sets ExceptionPcs
    /// </summary>
    public int? ExceptionPcs { get; set; }

    /// <summary>
    /// Gets or sets ExpItemNotReceived
    /// </summary>
    public int? ExpItemNotReceived { get; set; }

    /// <summary>
    /// Gets or sets ExpCustRejDamage
    /// </summary>
    public int? ExpCustRejDamage { get; set; }

    /// <summary>
    /// Gets or sets ExpCustRejOther
    /// </summary>
    public int? ExpCustRejOther { get; set; }

    /// <summary>
    /// Gets or sets ExpDrvLostTransit
    /// </summary>
    public int? ExpDrvLostTransit { get; set; }

    /// <summary>
    /// Gets or sets CsrStopNote
    /// </summary>
    public string CsrStopNote { get; set; }

    /// <summary>
    /// Gets or sets PriorityLevel
    /// </summary>
    public int PriorityLevel { get; set; }

    /// <summary>
    /// Gets or sets DeliveryGeoLong
    /// </summary>
    public decimal? DeliveryGeoLong { get; set; }

    /// <summary>
    /// Gets or sets DeliveryGeoLAt
    /// </summary>
    public decimal? DeliveryGeoLAt { get; set; }

    /// <summary>
    /// Gets or sets Status
    /// </summary>
    public int? Status { get; set; }

    /// <summary>
    /// Gets or sets RecordCreated
    /// </summary>
    public DateTime RecordCreated { get; set; }

    /// <summary>
    /// Gets or sets PortalStatus
    /// </summary>
    public int? PortalStatus { get; set; }

    /// <summary>
    /// Gets or sets IsServerUpdated
    /// </summary>
    public bool? IsServerUpdated { get; set; }

    /// <summary>
    /// Gets or sets PaperworkPhotoCount
    /// </summary>
    public int PaperworkPhotoCount { get; set; }

    /// <summary>
    /// Gets or sets PODPaperworkPhotoCount
    /// </summary>
    public int PODPaperworkPhotoCount { get; set; }

    /// <summary>
    /// Gets or sets PODPaperworkPhotoCountOriginal
    /// </summary>
    public int PODPaperworkPhotoCountOriginal { get; set; }

    /// <summary>
    /// Gets or sets FreightPhotoCount
    /// </summary>
    public int FreightPhotoCount { get; set; }

    /// <summary>
    /// Gets or sets PickupPhotoCount
    /// </summary>
    public int? PickupPhotoCount { get; set; }

    /// <summary>
    /// Gets or sets PaperworkPhotoCountOriginal
    /// </summary>
    public int PaperworkPhotoCountOriginal { get; set; }

    /// <summary>
    /// Gets or sets FreightPhotoCountOriginal
    /// </summary>
    public int FreightPhotoCountOriginal { get; set; }

    /// <summary>
    /// Gets or sets PickupPhotoCountOriginal
    /// </summary>
    public int PickupPhotoCountOriginal { get; set; }

    /// <summary>
    /// Gets or sets PaperworkPhotoCountDetails
    /// </summary>
    public string PaperworkPhotoCountDetails { get; set; }

    /// <summary>
    /// Gets or sets FreightPhotoCountDetails
    /// </summary>
    public string FreightPhotoCountDetails { get; set; }

    /// <summary>
    /// Gets or sets PickupPhotoCountDetails
    /// </summary>
    public string PickupPhotoCountDetails { get; set; }

    /// <summary>
    /// Gets or sets Height
    /// </summary>
    public string Height { get; set; }

    /// <summary>
    /// Gets or sets OpenSectionHeight
    /// </summary>
    public string OpenSectionHeight { get; set; }

    /// <summary>
    /// Gets or sets DeliveredDetailsHeight
    /// </summary>
    public string DeliveredDetailsHeight { get; set; }

    /// <summary>
    /// Gets or sets ExceptionHeight
    /// </summary>
    public string ExceptionHeight { get; set; }

    /// <summary>
    /// Gets or sets IsExceptionShow
    /// </summary>
    public bool IsExceptionShow { get; set; }

    /// <summary>
    /// Gets or sets IsStopAccept
    /// </summary>
    public bool? IsStopAccept { get; set; }

    /// <summary>
    /// Gets or sets IsStopDelivered
    /// </summary>
    public bool? IsStopDelivered { get; set; }

    /// <summary>
    /// Gets or sets PriorityLevelColor
    /// </summary>
    public string PriorityLevelColor { get; set; }

    /// <summary>
    /// Gets or sets StopRecivedAt
    /// </summary>
    public string StopRecivedAt { get; set; }

    /// <summary>
    /// Gets or sets PcsDetails
    /// </summary>
    public string PcsDetails { get; set; }

    /// <summary>
    /// Gets or sets ServerUpdatedStatus
    /// </summary>
    public bool? ServerUpdatedStatus { get; set; }

    /// <summary>
    /// Gets or sets ExceptionCode
    /// </summary>
    public int? ExceptionCode { get; set; }

    /// <summary>
    /// Gets or sets ExceptionCodeDetails
    /// </summary>
    public string ExceptionCodeDetails { get; set; }

    /// <summary>
    /// Gets or sets ShipDate
    /// </summary>
    public DateTime? ShipDate { get; set; }

    /// <summary>
    /// Gets or sets IsStopWithItems
    /// </summary>
    public bool IsStopWithItems { get; set; }

    /// <summary>
    /// Gets or sets ShipDateToDisplay
    /// </summary>
    public string ShipDateToDisplay { get; set; }

    /// <summary>
    /// Gets or sets ReqPuPcs
    /// </summary>
    public int? ReqPuPcs { get; set; }

    /// <summary>
    /// Gets or sets ReqPuPallets
    /// </summary>
    public int? ReqPuPallets { get; set; }

    /// <summary>
    /// Gets or sets ActualPuPallets
    /// </summary>
    public int? ActualPuPallets { get; set; }

    /// <summary>
    /// Gets or sets ActualPuPcs
    /// </summary>
    public int? ActualPuPcs { get; set; }

    /// <summary>
    /// Gets or sets ScannedDelPcs
    /// </summary>
    public int? ScannedDelPcs { get; set; }

    /// <summary>
    /// Gets or sets PickupNumber
    /// </summary>
    public decimal? PickupNumber { get; set; }

    /// <summary>
    /// Gets or sets IsPickup
    /// </summary>
    public bool? IsPickup { get; set; }

    /// <summary>
    /// Gets or sets BolVerified
    /// </summary>
    public bool? BolVerified { get; set; }

    /// <summary>
    /// Gets StopType
    /// </summary>
    public string StopType
    {
        // A null IsPickup counts as a delivery, so a stop whose type was never set reads as "DEL".
        // Only an explicit true gives "PU". The short codes here and the longer words in
        // StopTypeDescription must stay in step when either one changes.
        get
        {
            // The null check comes before the cast because casting a null bool? to bool throws
            // InvalidOperationException. Writing IsPickup == true would test the same thing in one
            // step.
            if (IsPickup != null && (bool)IsPickup)
            { return "PU"; }
            else
            { return "DEL"; }
        }
    }

    /// <summary>
    /// Gets StopTypeDescription
    /// </summary>
    public string StopTypeDescription
    {
        // This uses the same rule as StopType: true gives "Pickup", while false or null gives
        // "Delivery".
        get
        {
            // This follows the same null-then-cast order as StopType, so an unset flag never
            // throws here.
            if (IsPickup != null && (bool)IsPickup)
            { return "Pickup"; }
            else
            { return "Delivery"; }
        }
    }

    /// <summary>
    /// Gets or sets PickupStopName
    /// </summary>
    public string PickupStopName { get; set; }

    /// <summary>
    /// Gets or sets PickupAddress1
    /// </summary>
    public string PickupAddress1 { get; set; }

    /// <summary>
    /// Gets or sets PickupAddress2
    /// </summary>
    public string PickupAddress2 { get; set; }

    /// <summary>
    /// Gets or sets PickupCity
    /// </summary>
    public string PickupCity { get; set; }

    /// <summary>
    /// Gets or sets PickupState
    /// </summary>
    public string PickupState { get; set; }

    /// <summary>
    /// Gets or sets PickupZipCode
    /// </summary>
    public string PickupZipCode { get; set; }

    /// <summary>
    /// Gets or sets PickupPhoneNumber
    /// </summary>
    public string PickupPhoneNumber { get; set; }

    /// <summary>
    /// Gets or sets PickupContact
    /// </summary>
    public string PickupContact { get; set; }

    /// <summary>
    /// Gets or sets PickupConsigneeReference
    /// </summary>
    public string PickupConsigneeReference { get; set; }

    /// <summary>
    /// Gets or sets PickupShipperName
    /// </summary>
    public string PickupShipperName { get; set; }

    /// <summary>
    /// Gets or sets PickupShipmentDescription
    /// </summary>
    public string PickupShipmentDescription { get; set; }

    /// <summary>
    /// Gets or sets PickupShipersReference
    /// </summary>
    public string PickupShipersReference { get; set; }

    /// <summary>
    /// Gets or sets PickupShipmentNotes
    /// </summary>
    public string PickupShipmentNotes { get; set; }

    /// <summary>
    /// Gets or sets PickupRequestedDatetime
    /// </summary>
    public DateTime? PickupRequestedDatetime { get; set; }

    /// <summary>
    /// Gets or sets PickupActualDatetime
    /// </summary>
    public DateTime? PickupActualDatetime { get; set; }

    /// <summary>
    /// Gets or sets PickupArriveTime
    /// </summary>
    public DateTime? PickupArriveTime { get; set; }

    /// <summary>
    /// Gets or sets PickupDepartTime
    /// </summary>
    public DateTime? PickupDepartTime { get; set; }

    /// <summary>
    /// Gets or sets PickupReceivedBy
    /// </summary>
    public string PickupReceivedBy { get; set; }

    /// <summary>
    /// Gets or sets PickupShipmentStatus
    /// </summary>
    public string PickupShipmentStatus { get; set; }

    /// <summary>
    /// Gets or sets PickupShipmentCondition
    /// </summary>
    public string PickupShipmentCondition { get; set; }

    /// <summary>
    /// Gets or sets PickupNotes
    /// </summary>
    public string PickupNotes { get; set; }

    /// <summary>
    /// PickupAvailTime is nullable with no default, so a stop with no pickup window leaves it null.
    /// </summary>
    public DateTime? PickupAvailTime { get; set; }

    /// <summary>
    /// Nothing here checks that PickupCloseTime comes after PickupAvailTime. Each value is stored
    /// exactly as it is set.
    /// </summary>
    public DateTime? PickupCloseTime { get; set; }

    /// <summary>
    /// IsHazmat is a nullable flag kept alongside the Hazmat string, and the two are not tied
    /// together. Setting one does not update the other.
    /// </summary>
    public bool? IsHazmat { get; set; }

    /// <summary>
    /// A null RequiresPodPhoto is a separate state from false, so code that reads it has to decide
    /// how to handle the unset case.
    /// </summary>
    public bool? RequiresPodPhoto { get; set; }

    /// <summary>
    /// Gets or sets MobileImages
    /// </summary>
    public ICollection<MobileImages> MobileImages { get; set; }

    /// <summary>
    /// Gets or sets ExceptionCodeNavigation
    /// </summary>
    public ExceptionCodes ExceptionCodeNavigation { get; set; }

    /// <summary>
    /// No constructor creates ItemDetail, so it is null on a new stop and on its clone unless the
    /// source already had one. In that case the clone shares the same collection.
    /// </summary>
    public ICollection<ItemDetail> ItemDetail { get; set; }

    /// <summary>
    /// ItemScanEvent is also left null by the constructor and is shared by reference after Clone.
    /// </summary>
    public ICollection<ItemScanEvent> ItemScanEvent { get; set; }

    /// <summary>
    /// DriversNotes is a separate field from DeliveryNotes, DeliveryShortNotes and PickupNotes.
    /// Writing one never fills in another.
    /// </summary>
    public string DriversNotes { get; set; }

    /// <summary>
    /// Pickup stops sort by PickupStopName and all other stops sort by StopName. A pickup with no
    /// PickupStopName therefore yields null here even when StopName is set, which affects any sort
    /// or comparison built on this key.
    /// </summary>
    public string StopNameForSort
    {
        get
        {
            // A null IsPickup falls to StopName, which matches the delivery result in StopType.
            if (IsPickup != null && (bool)IsPickup)
            { return PickupStopName; }
            else
            { return StopName; }
        }
    }

    #endregion

}
