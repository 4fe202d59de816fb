using System;

namespace IxteLor.USB
{
    /// <summary>
    /// A bulk input pipe of a ZenlaVio device that reads on its own and hands each buffer to the
    /// read handler.
    /// </summary>
    public abstract class ZenlaVioInputPipe : IDisposable
    {
        protected ReadDataHandler readDataHandler;

        public abstract bool StartReading();

        public abstract void StopReading();

        /// <summary>
        /// Set the handler before StartReading so no data arrives unhandled.
        /// </summary>
        public void SetReadHandler(ReadDataHandler handler)
        {
            readDataHandler = handler;
        }

        public virtual void Dispose()
        {
            StopReading();
        }
    }
}
