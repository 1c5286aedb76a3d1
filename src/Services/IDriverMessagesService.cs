/*
 * Declares async calls for driver messages and unknown-freight issues: listing by driver id,
 * status updates, adds and image uploads, each with a nullable result. The add and update calls
 * take updateCache, which defaults to true when omitted.
 */
using TaldeNo.Models;

namespace TaldeNo.Services
{
    public interface IDriverMessagesService
    {
        Task<List<DriverMessageDetail>?> GetDriverMessageList(int driverId);

        Task<DriverMessageDetail?> UpdateDriverMessageStatus(DriverMessageDetail driverMessageDetail, bool updateCache = true);

        Task<DriverMessageDetail?> AddDriverMessage(DriverMessageDetail driverMessageDetail, bool updateCache = true);
        Task<DriverMessageImages?> AddDriverMessageImage(DriverMessageImages driverMessageImages, bool updateCache = true);

        Task<List<UnknownFreightStatusLookup>?> GetUnknownFreightIssueStatus();

        Task<List<UnknownFreightIssue>?> GetUnknownFreightIssueList(int driver_id, int status);

        Task<UnknownFreightIssue?> UpdateUnknownFreightIssueStatus(UnknownFreightIssue unknownFreightIssue, bool updateCache = true);

        Task<UnknownFreightIssue?> AddUnknownFreightIssue(UnknownFreightIssue unknownFreightIssue, bool updateCache = true);

        Task<UnknownFreightImage?> AddUnknownFreightIssueImage(UnknownFreightImage unknownFreightImage, bool updateCache = true);
        /// <summary>
        /// The declared return type is a nullable Task, so the method may hand back null instead of
        /// a task; awaiting null throws NullReferenceException, so callers check it first.
        /// </summary>
        Task<bool>? DeletePiece(UnknownFreightBarcode freightBarcode);
        /// <summary>
        /// This call is synchronous and reports success as a plain bool.
        /// </summary>
        bool AddDeletedFreightBarcodeToSendCache(UnknownFreightBarcode freightBarcode);
    }
}
