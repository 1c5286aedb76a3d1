/*
 * Declares a single member, GetUniqueNumber, which returns a string.
 */
namespace TaldeNo.Services
{
    public interface IDeviceInfoService
    {
        string GetUniqueNumber();
    }
}
