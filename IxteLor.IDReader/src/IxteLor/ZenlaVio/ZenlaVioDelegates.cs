using IxteLor.IDReader;

namespace IxteLor.ZenlaVio
{
    #region Delegates

    /// <summary>
    /// Event handler passed a new <see cref="ZenlaVioDeviceInfo"/>
    /// </summary>
    /// <param name="deviceInfo">MT Link or Plate Pilot device info</param>
    public delegate void ZenlaVioDeviceFoundEventHandler(ZenlaVioDeviceInfo deviceInfo);

    /// <summary>
    /// Event handler passed a <see cref="ZenlaVioDeviceInfo"/> being disposed
    /// </summary>
    /// <param name="deviceInfo">MT Link or Plate Pilot device info</param>
    public delegate void ZenlaVioDeviceClosedEventHandler(ZenlaVioDeviceInfo deviceInfo);

    /// <summary>
    /// Event handler passed a <see cref="ZenlaVioDeviceInfo"/> being removed
    /// </summary>
    /// <param name="deviceInfo">MT Link or Plate Pilot device info</param>
    public delegate void ZenlaVioDeviceRemovedEventHandler(ZenlaVioDeviceInfo deviceInfo);

    /// <summary>
    /// Receives a single text line to log.
    /// </summary>
    public delegate void SimpleLogMessageHandler(string msg);    

    #endregion Delegates

    #region Proprietary Types

    /// <summary>
    /// Direction of a USB endpoint as seen from the host: OUT is host to device, IN is device to
    /// host.
    /// </summary>
    public enum ENDPOINT_DIR_ENUM
    {
        EP_DIR_OUT = 0,
        EP_DIR_IN
    }

    #endregion Proprietary Types
}
