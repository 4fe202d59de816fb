/*
 * Adapts the native IOCP input pipe to the IMTLinkInputPipe interface by forwarding start, stop,
 * dispose and the read handler to it. Set the handler through SetReadHandler or the property, so
 * the getter's copy and the native pipe's copy stay the same.
 */
namespace IxteLor.ZenlaVio
{
    using System.Runtime.InteropServices;

    using IxteLor.USB;

    internal class NativeZenlaVioInputPipeWrapper : IMTLinkInputPipe
    {
        readonly USB.ZenlaVioInputPipe nativePipe;

        USB.ReadDataHandler readDataHandler;

        public unsafe NativeZenlaVioInputPipeWrapper(string deviceName, uint pipe)
        {
            // The name is copied into an unmanaged buffer that is freed as soon as the native
            // constructor returns, so the pointer is only valid during that call.
            var str = Marshal.StringToHGlobalAuto(deviceName);
            nativePipe = new USB.ZenlaVioIOCPInputPipe((char*)str.ToPointer(), pipe);
            Marshal.FreeHGlobal(str);
        }

        public void Dispose()
        {
            nativePipe.Dispose();
        }

        public USB.ReadDataHandler ReadDataHandler { get { return readDataHandler; } set { SetReadHandler(value); } }

        public bool StartReading()
        {
            return nativePipe.StartReading();
        }

        public void StopReading()
        {
            nativePipe.StopReading();
        }

        public  void SetReadHandler(USB.ReadDataHandler handler)
        {
            readDataHandler = handler;
            nativePipe.SetReadHandler(readDataHandler);
        }
    }
}
