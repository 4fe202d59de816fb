/*
 * Callbacks that take the affected device when a reader is found, closed or disconnected.
 */
namespace IxteLor.IDReader
{
    internal delegate void IDReaderDeviceFoundHandler(IDReaderDeviceBase device);

    internal delegate void IDReaderDeviceClosedOrDisconnectedHandler(IDReaderDeviceBase device);
}
