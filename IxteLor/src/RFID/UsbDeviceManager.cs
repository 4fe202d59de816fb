using System;

namespace IxteLor.RFID
{
    /// <summary>
    /// Base of the managers that keep a list of one kind of attached USB device.
    /// </summary>
    public abstract class UsbDeviceManager
    {
        /// <summary>
        /// The device interface class GUID of the managed devices.
        /// </summary>
        public abstract Guid Guid { get; }

        /// <summary>
        /// Brings the device list in step with what is attached.
        /// </summary>
        public abstract void RefreshDeviceList();
    }
}
