/*
 * Receives firmware update progress as status steps, from keep-connected through disconnect and
 * reconnect to success or failure, plus percent done.
 */
namespace IxteLor.IDReader.Firmware
{
    internal enum FirmwareUpdateStatus
    {
        DoNotRemoveDevice,
        PleaseDisconnectDevice,
        DeviceDisconnectedPleaseReconnect,
        DeviceReconnected,
        UpdateSuccessful,
        Failed
    }

    internal interface IFirmwareUpdateReporter
    {
        void SetStatus(FirmwareUpdateStatus status);
        void SetPercentDone(double percentDone);
    }
}
