/*
 * Declares async driver calls for authentication, detail load and save, activity-log fetch, insert
 * and update, plus manifest listing and status updates. Most results are nullable.
 */
using TaldeNo.Models;

namespace TaldeNo.Services
{
    public interface IDriverService
    {
        Task<DriverDetail?> Authenticate(string drivernumber, string password, bool isadminuser=false);

        Task<DriverDetail?> GetDriverDetail();

        Task<DriverActivityLog?> GetDriverActivityLog(string drivernumber);

        /// <summary>
        /// Unlike the other lookups here, its task result is declared non-nullable.
        /// </summary>
        Task<DriverActivityLog> UpdateDriverActivityLog(DriverActivityLog driverLog);

        Task<DriverActivityLog?> InsertDriverActivityLog(DriverActivityLog detail);

        Task SaveDriverDetail(DriverDetail driverDetail);

        Task<List<DriverManifestDetail>?> GetDriverManifests(int driver_id);

        Task<DriverManifestDetail?> UpdateDriverManifestStatus(DriverManifestDetail manifestDetail);

    }
}
