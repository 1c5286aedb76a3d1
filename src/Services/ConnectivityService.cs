/*
 * Tracks whether the device has full internet access through MAUI Connectivity, reading it once at
 * construction and updating it on every ConnectivityChanged event.
 */
using TaldeNo.Models;
using Microsoft.AppCenter.Crashes;
using Prism.Mvvm;
using Prism.Navigation;
using System.Net.WebSockets;

namespace TaldeNo.Services
{
    public class ConnectivityService : IConnectivityService
    {
        public ConnectivityService()
        {
            IsOnline = Microsoft.Maui.Networking.Connectivity.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;
            Microsoft.Maui.Networking.Connectivity.ConnectivityChanged += OnConnectivityChanged;
        }

        private void OnConnectivityChanged(object sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs e)
        {
            // Process changes
            IsOnline = e.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;
        }

        public bool IsOnline { get; set; }

        /// <summary>
        /// Re-reads the platform state instead of trusting the event-driven flag and stores it so
        /// IsOnline agrees; any access level other than Internet, such as constrained or local,
        /// counts as offline.
        /// </summary>
        public bool CheckConnectivity()
        {
            IsOnline = Microsoft.Maui.Networking.Connectivity.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;
            return IsOnline;
        }
    }
}
