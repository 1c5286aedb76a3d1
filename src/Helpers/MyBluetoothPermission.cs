namespace TaldeNo.Helpers
{
    /// <summary>
    /// Bluetooth connect permission, asked for on Android 12 and later before the scanner is used.
    /// </summary>
    public class MyBluetoothPermission : Permissions.Bluetooth
    {
    }
}
