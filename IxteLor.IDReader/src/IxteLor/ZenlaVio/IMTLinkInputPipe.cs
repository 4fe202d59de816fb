using IxteLor.USB;
using System;

namespace IxteLor.ZenlaVio
{
    /// <summary>
    /// Use a single read thread with two queues to allow asynchronous reading ahead, while
    /// handling previously read buffers asynchronously. Use CSR.NET native libraries.
    /// </summary>
    internal enum ZenlaVioInputPipeType
    {
        /// <summary>
        /// Chooses how incoming USB data is read; see the summary above.
        /// </summary>
        DualThreaded,
        SingleThreaded,
        Native
    }

    public interface IMTLinkInputPipe : IDisposable
    {
        bool StartReading();

        void StopReading();

        /// <summary>
        /// Set the handler before StartReading so no data arrives unhandled.
        /// </summary>
        void SetReadHandler(ReadDataHandler readDataHandler);
        ReadDataHandler ReadDataHandler { get; set; }
    }
}
