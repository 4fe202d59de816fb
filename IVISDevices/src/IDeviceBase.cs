/*
 * Declares what a device exposes: initialization and debug options, connecting and disconnecting,
 * sending a raw command string with a timeout, identity strings, a device number, and command
 * status readable through GetCommandStatus and the settable CMDStatus property.
 */
using MileVia.UtilDebugTracer;

namespace IVISDevices
{
    public interface IDeviceBase
    {
        void Initialize(bool initValue);
        void UpdateDebugOptions();
        bool ShowDebugOptions();
        bool IsInitialized();

        bool Connect();
        bool Disconnect();
        bool IsConnected();
        string SendCustomCommand(string strCommand, int nTimeout);

        string GetName();
        string GetManufacturer();
        string GetSerialNumber();
        string GetBoardType();
        string GetFirmwareVersion();

        int GetDeviceNumber();
        int GetCommandStatus();

        int CMDStatus
        {
            get;
            set;
        }

        bool DeviceInitialized
        {
            get;
            set;
        }
    }
}
