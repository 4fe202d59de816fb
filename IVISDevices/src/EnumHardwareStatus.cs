/*
 * Status codes for device commands; XRayInterface's interlock getters store success as an int in
 * CMDStatus.
 */
namespace IVISDevices
{
    public enum EnumHardwareStatus
    {
        success = 0,
        failure = 1,
        notImplemented = 2,
        invalidCommand = 3,
        invalidParameter = 4,
        invalidProperty = 5,
        notHomed = 6,
        busy = 7,
        outOfRange = 8,
        overLimit = 9
    };
}
