/*
 * Declares one async call that yields a nullable MAUI Location.
 */
using Microsoft.Maui.Devices.Sensors;

namespace TaldeNo.Services
{
    public interface IGeoLocationService
    {
        Task<Location?> GetLocationAsync();
    }
}
