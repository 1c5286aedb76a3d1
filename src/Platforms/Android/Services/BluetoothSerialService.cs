/*
 * Connects to a paired Bluetooth scanner over an RFCOMM socket and turns its character stream into
 * barcode events. Start launches Listening on a pool thread, which polls bonded devices every 200
 * ms for a name match, connects, reads carriage-return-ended codes and publishes each new one on
 * BarCodeCaptureEvent, while connection state goes out as "Connected" or "NotConnected" on
 * ScannerConnectionStateEvent. The socket, matched device and token source are fields shared by
 * Listening, Cancel and the loop's teardown. Cancel does nothing until Start has run;
 * PairedDevices and isBluetoothHeadsetConnected read the adapter on their own.
 */
using Android.Bluetooth; // BluetoothAdapter, BluetoothSocket, BluetoothDevice
using TaldeNo.PubSubEvents;
using TaldeNo.Services;
using Prism.Events;
using System.Collections.ObjectModel; // ObservableCollection
namespace TaldeNo.Platforms.Android.Services
{
    public class BluetoothSerialService : IBluetoothSerialService
    {
        /// <summary>
        /// Replaced on each connect attempt and closed by the read loop's catch, its teardown and
        /// Cancel, so it always refers to the latest socket.
        /// </summary>
        private BluetoothSocket BthSocket;
        private BluetoothAdapter Adapter;
        private const int RequestResolveError = 1000;
        /// <summary>
        /// Kept between retry passes: once a match is found, later passes reuse it unless no other
        /// bonded device matches, until the teardown sets it back to null.
        /// </summary>
        BluetoothDevice device;
        public IEventAggregator EventAggregator { get; }

        public BluetoothSerialService(IEventAggregator eventAggregator)
        {
            this.EventAggregator = eventAggregator;
        }
        /// <summary>
        /// Replaced by every Start and read by the loop, Cancel and the teardown; a token cancelled
        /// by the teardown stays cancelled until the next Start.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource { get; set; }
        public void Start(string name)
        {
            // Runs on a pool thread so the blocking sleeps and reads in the loop do not hold up
            // the caller. A new token per start, made before the loop runs so that a Cancel right
            // after Start reaches it; Cancel only reaches the most recent listening loop.
            this._cancellationTokenSource = new CancellationTokenSource();
            Task.Run(() => Listening(name, false));
        }

        /// <summary>
        /// IsConnect is false when called from Start; it becomes true once a socket connects or
        /// after a second socket attempt, which ends the retry loop.
        /// </summary>
        async Task Listening(string name, bool IsConnect)
        {
            try
            {

                Adapter = BluetoothAdapter.DefaultAdapter;
                // Counts the sockets created in this run; the finally block tears down and cancels
                // only once it passes 1, so a run makes at most two socket attempts.
                int socketAttempts = 0;
                while (!IsConnect)
                {
                    try
                    {
                        // Paces retries at 200 ms when no paired device matches or the connect
                        // attempt fails; a Cancel meanwhile ends the retries.
                        System.Threading.Thread.Sleep(200);
                        if (_cancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }

                        // Read again on every pass; with no adapter, BondedDevices throws, the
                        // inner catch reports NotConnected, and the loop retries every 200 ms
                        // until cancelled.
                        Adapter = global::Android.Bluetooth.BluetoothAdapter.DefaultAdapter;

                        foreach (BluetoothDevice pairedDevice in Adapter.BondedDevices)
                        {
                            // Case-insensitive substring match on the device name: with name
                            // "scan", a device called "MyScanner 01" matches; an empty name
                            // matches the first device that has a name.
                            if (pairedDevice.Name?.ToUpper().IndexOf(name.ToUpper()) >= 0)
                            {
                                device = pairedDevice;
                                break;
                            }
                        }
                        if (device != null)
                        {
                            Java.Util.UUID uuid = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");
                            // API level 10 or above gets an insecure RFCOMM socket, older levels a
                            // secure one.
                            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 10)
                            {
                                BthSocket = device.CreateInsecureRfcommSocketToServiceRecord(uuid);
                            }
                            else
                            {
                                BthSocket = device.CreateRfcommSocketToServiceRecord(uuid);
                            }


                            if (BthSocket != null)
                            {
                                socketAttempts = socketAttempts + 1;
                                // IsConnect is always false inside this loop, so ConnectAsync runs
                                // on every attempt.
                                if (!BthSocket.IsConnected || !IsConnect)
                                {
                                    await BthSocket.ConnectAsync();
                                }
                                if (BthSocket.IsConnected)
                                {
                                    // Setting this before reading means the outer loop ends when
                                    // reading stops, whether by cancellation or by a lost
                                    // connection.
                                    IsConnect = true;
                                    this.DeviceConnectionStatus(true);

                                    Java.IO.InputStreamReader inputStreamReader = null;
                                    Java.IO.BufferedReader bufferReader = null;
                                    inputStreamReader = new Java.IO.InputStreamReader(BthSocket.InputStream);
                                    bufferReader = new Java.IO.BufferedReader(inputStreamReader);

                                    // Holds the last code published, so the same code scanned
                                    // twice in a row is reported once.
                                    string previousScanCode = "";
                                    string barcode = "";
                                    char[] readBuffer;
                                    while (!_cancellationTokenSource.IsCancellationRequested)
                                    {
                                        // Ready is checked first, so the loop never blocks on a
                                        // read and still checks the token every 200 ms.
                                        if (bufferReader.Ready())
                                        {
                                            // A fresh buffer starts as all NUL characters, so the
                                            // copy below stops where the read data ends.
                                            readBuffer = new char[100];
                                            await bufferReader.ReadAsync(readBuffer);

                                            if (barcode.IndexOf("\r") > -1)
                                            {
                                                barcode = "";
                                            }


                                            foreach (char x in readBuffer)
                                            {
                                                if (x == 0)
                                                    break;
                                                else
                                                    barcode += x;
                                            }

                                            // Codes can span reads: "AB" then "12\r" builds
                                            // "AB12\r", which is cut to "AB12" and published as
                                            // "AB12".
                                            if (barcode.IndexOf("\r") > -1 && barcode.Length > 0)
                                            {
                                                // Any text after the first carriage return in the
                                                // same buffer is dropped.
                                                barcode = barcode.Split("\r")[0];
                                                if (previousScanCode != barcode)
                                                {
                                                    // The duplicate check uses the text before
                                                    // upper-casing, so "ab1" followed by "AB1" publishes
                                                    // "AB1" twice.
                                                    this.EventAggregator.GetEvent<BarCodeCaptureEvent>().Publish(barcode.ToUpper());
                                                }
                                                previousScanCode = barcode;
                                                barcode = "";
                                            }
                                        }
                                        System.Threading.Thread.Sleep(200);
                                        if (!BthSocket.IsConnected)
                                        {
                                            DeviceConnectionStatus(false);
                                            // Leaves the read loop through the catch, which
                                            // closes the socket.
                                            throw new Exception();
                                        }
                                    }
                                }
                                else
                                {
                                    this.DeviceConnectionStatus(false);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // A failed connect or read: the socket is closed and the state reported as
                        // disconnected.
                        if (BthSocket != null)
                        {
                            BthSocket.Close();
                        }
                        DeviceConnectionStatus(false);
                    }
                    finally
                    {
                        // After a second attempt has finished, either failed or connected and then
                        // stopped, the run ends: the socket is closed, the token cancelled, device
                        // and adapter cleared, and NotConnected reported, so a new Start is
                        // needed.
                        if (socketAttempts > 1)
                        {
                            IsConnect = true;
                            if (BthSocket != null)
                            {
                                BthSocket.Close();
                            }
                            if (_cancellationTokenSource != null)
                            {
                                _cancellationTokenSource.Cancel();
                            }
                            device = null;
                            Adapter = null;
                            DeviceConnectionStatus(false);
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// The loop sees the token only between its 200 ms polls; closing the socket as well drops
        /// the connection at once. Errors are swallowed, and before the first Start the token
        /// source is null and nothing happens.
        /// </summary>
        public void Cancel()
        {
            try
            {
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    if (BthSocket != null)
                    {
                        BthSocket.Close();
                    }
                }
            }
            catch
            {
            }
        }

        private bool CheckSocketConnectionStatus()
        {
            try
            {
                return false;
            }
            catch (System.IO.IOException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the names of all bonded devices, including any null names; with no adapter the
        /// list is empty, and an exception leaves the names gathered so far.
        /// </summary>
        public ObservableCollection<string> PairedDevices()
        {
            ObservableCollection<string> pairedDevices = new ObservableCollection<string>();
            try
            {
                BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
                if (adapter != null)
                {
                    foreach (BluetoothDevice device in adapter.BondedDevices)
                    {
                        pairedDevices.Add(device.Name);
                    }
                }
            }
            catch
            { }
            return pairedDevices;
        }

        /// <summary>
        /// Goes through bonded devices until one reports a connected socket, making and closing a
        /// socket for each; any exception leaves the result as it stood, false unless a device had
        /// already matched.
        /// </summary>
        public bool isBluetoothHeadsetConnected()
        {
            bool result = false;
            try
            {
                BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
                if (adapter != null)
                {
                    foreach (BluetoothDevice device in adapter.BondedDevices)
                    {
                        if (!result)
                        {
                            BluetoothSocket bluetoothSocket = null;
                            Java.Util.UUID uuid = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");
                            try
                            {
                                if ((int)global::Android.OS.Build.VERSION.SdkInt >= 10)
                                {
                                    bluetoothSocket = device.CreateInsecureRfcommSocketToServiceRecord(uuid);
                                }
                                else
                                {
                                    bluetoothSocket = device.CreateRfcommSocketToServiceRecord(uuid);
                                }
                            }
                            catch
                            {
                            }
                            if (bluetoothSocket.IsConnected)
                            {
                                result = true;
                            }
                            bluetoothSocket.Close();
                        }
                    }
                }
            }
            catch
            {
            }
            return result;

        }

        /// <summary>
        /// Turns the flag into the "Connected" or "NotConnected" string that subscribers receive,
        /// and swallows any exception from publishing so that reporting cannot end the listening
        /// loop.
        /// </summary>
        private void DeviceConnectionStatus(Boolean result)
        {
            try
            {
                if (result)
                {
                    this.EventAggregator.GetEvent<ScannerConnectionStateEvent>().Publish("Connected");
                }
                else
                {
                    this.EventAggregator.GetEvent<ScannerConnectionStateEvent>().Publish("NotConnected");
                }
            }
            catch
            {

            }
        }

    }
}
