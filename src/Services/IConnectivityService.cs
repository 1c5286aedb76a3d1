/*
 * Declares a settable online flag and an on-demand connectivity check.
 */
namespace TaldeNo.Services
{
    public interface IConnectivityService
    {
        bool IsOnline { get; set; }
        bool CheckConnectivity();
    }
}
