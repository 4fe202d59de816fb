namespace IxteLor.IDReader
{
    /// <summary>
    /// This delegate is invoked whenever a USB device is "found". This definition does not
    /// require the handler to indicate whether it "handled" the event, as some other handlers
    /// are defined to do (see ZenlaVioDeviceFoundPreviewHandler).
    /// </summary>
    internal delegate void ZenlaVioDeviceFoundEventHandler(ZenlaVioDeviceInfo deviceInfo);

    /// <summary>
    /// Raised after a USB device is removed.
    /// </summary>
    public delegate void ZenlaVioDeviceRemovedEventHandler(ZenlaVioDeviceInfo deviceInfo);

    /// <summary>
    /// Raised after a device is closed, as distinct from removed.
    /// </summary>
    public delegate void ZenlaVioDeviceClosedEventHandler(ZenlaVioDeviceInfo deviceInfo);

    /// <summary>
    /// This delegate is used to ask the device manager if some other object is deciding to
    /// instantiate an ZenlaVioDeviceInfo object.  This prevents duplicate ZenlaVioDeviceInfo objects
    /// from being created for a single USB device.
    /// </summary>
    internal delegate IDReaderDeviceBase ZenlaVioDeviceFoundPreviewHandler(ZenlaVioDeviceInfo deviceInfo,
        ref bool handled);
}
