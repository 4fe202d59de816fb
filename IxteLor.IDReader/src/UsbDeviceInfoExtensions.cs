/*
 * Provides a firmware-version lookup that returns null for any device info.
 */
namespace IxteLor.IDReader
{
    internal static class UsbDeviceInfoExtensions
    {
        public static string GetFirmwareVersion(ZenlaVioDeviceInfo deviceInfo)
        {
            return null;
        }
    }
}
