/*
 * Declares Bluetooth serial operations: start by device name, cancel, list paired names, check for
 * a headset.
 */
using System.Collections.ObjectModel;

namespace TaldeNo.Services
{
    public interface IBluetoothSerialService
    {
        void Start(string name);
        void Cancel();
        ObservableCollection<string> PairedDevices();
        bool isBluetoothHeadsetConnected();
    }
}
