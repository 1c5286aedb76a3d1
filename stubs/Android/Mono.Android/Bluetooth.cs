// Part of the Android stand-in: Bluetooth with one paired barcode scanner (Android.Bluetooth) and
// the Java streams the app reads it through (Java.IO, Java.Util). The scanner's input comes from
// the host: what it reads arrives on a connected serial socket as text ending in a carriage return.
using System.Collections.Concurrent;
using System.Text;
using AndroidStandIn;

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        private static readonly BluetoothAdapter Adapter = new();

        public static BluetoothAdapter DefaultAdapter => Adapter;

        public ICollection<BluetoothDevice> BondedDevices { get; } = new List<BluetoothDevice> { AndroidDevice.Scanner };
    }

    public sealed class BluetoothDevice
    {
        internal BluetoothDevice(string name) => Name = name;

        public string Name { get; }

        /// <summary>
        /// The socket of the current connection; what the scanner reads goes to it.
        /// </summary>
        internal BluetoothSocket Connected { get; set; }

        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new(this);

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new(this);

        /// <summary>
        /// The scanner reads a code: it is sent to the connected socket, if any.
        /// </summary>
        internal bool Read(string code)
        {
            var socket = Connected;
            if (socket == null) return false;
            socket.Input.Write(Encoding.ASCII.GetBytes(code + "\r"));
            return true;
        }
    }

    public sealed class BluetoothSocket
    {
        private readonly BluetoothDevice _device;

        internal BluetoothSocket(BluetoothDevice device) => _device = device;

        internal ScannerStream Input { get; } = new();

        public bool IsConnected { get; private set; }

        public Stream InputStream => Input;

        public Task ConnectAsync()
        {
            IsConnected = true;
            _device.Connected = this;
            return Task.CompletedTask;
        }

        public void Close()
        {
            IsConnected = false;
            if (_device.Connected == this) _device.Connected = null;
        }
    }

    /// <summary>
    /// The bytes that have come in over the socket and not been read yet.
    /// </summary>
    internal sealed class ScannerStream : Stream
    {
        private readonly ConcurrentQueue<byte> _bytes = new();

        public int Available => _bytes.Count;

        public void Write(byte[] data)
        {
            foreach (var b in data) _bytes.Enqueue(b);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = 0;
            while (read < count && _bytes.TryDequeue(out var b)) buffer[offset + read++] = b;
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

namespace Java.Util
{
    public sealed class UUID
    {
        private readonly Guid _value;

        private UUID(Guid value) => _value = value;

        public static UUID FromString(string name) => new(Guid.Parse(name));

        public override string ToString() => _value.ToString();
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string pathname) => AbsolutePath = Path.GetFullPath(pathname);

        public string AbsolutePath { get; }
    }

    public abstract class Reader
    {
        public abstract bool Ready();

        /// <summary>
        /// Reads what is there now into the buffer; the count of chars read.
        /// </summary>
        public abstract Task<int> ReadAsync(char[] buffer);
    }

    public class InputStreamReader(Stream stream) : Reader
    {
        public override bool Ready() => stream is Android.Bluetooth.ScannerStream scanner ? scanner.Available > 0 : stream.CanRead;

        public override Task<int> ReadAsync(char[] buffer)
        {
            var bytes = new byte[buffer.Length];
            var count = stream.Read(bytes, 0, bytes.Length);
            Encoding.ASCII.GetChars(bytes, 0, count, buffer, 0);
            return Task.FromResult(count);
        }
    }

    public class BufferedReader(Reader reader) : Reader
    {
        public override bool Ready() => reader.Ready();

        public override Task<int> ReadAsync(char[] buffer) => reader.ReadAsync(buffer);
    }
}
