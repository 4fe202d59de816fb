/*
 * Routes raw buffers from the device's input pipe to either the decode handler or the capture
 * handler, and tracks whether a capture is in progress. The owning device builds one instance,
 * which in turn builds one capture handler and one decode handler and passes itself to both. For
 * each buffer, the device's block-read register decides which handler receives it, and an optional
 * interceptor sees the buffer first. The capture-busy flag is set and cleared through
 * SetCaptureBusy and expires on its own after one second; clearing it explicitly can switch
 * decoding back on.
 */
namespace IxteLor.IDReader
{
    #region using

    using System;
    using USB;

    #endregion

    internal class IDReaderDataHandlerV1
    {
        #region constructor

        /// <summary>
        /// A null device is rejected before anything is built. The block-read register is read from
        /// the device here; this works from the device's constructor body because C# has already
        /// run the device's field initializers by then.
        /// </summary>
        internal IDReaderDataHandlerV1(IDReaderDeviceV1 device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            this.device = device;
            this.captureHandler = new IDReaderCaptureHandlerV1(device, this);
            this.decodeHandler = new IDReaderDecodeHandlerV1(device, this);
            this.csrWriteRegBlockRead = device.CsrWriteRegBlockRead;
        }

        #endregion

        #region data handling

        /// <summary>
        /// Called for each buffer read from the input pipe. The interceptor gets every buffer, even
        /// a zero-length one, before the length check, and only non-empty buffers are dispatched.
        /// The register's State is sampled once per buffer, so a state change takes effect from the
        /// next buffer on.
        /// </summary>
        internal unsafe void HandleReadData(Byte* data, UInt32 length)
        {
            if (this.readDataInterceptor != null)
            {
                this.readDataInterceptor(data, length);
            }
            if (length == 0)
            {
                return;
            }

            BlockReadState readState = this.csrWriteRegBlockRead.State;
            switch (readState)
            {
                // In any state other than Decode or Capture, the buffer is dropped after the
                // interceptor has seen it.
                default:
                    {
                        return;
                    }
                case BlockReadState.Decode:
                    {
                        this.decodeHandler.DecodeHandler(data, length);
                        break;
                    }
                case BlockReadState.Capture:
                    {
                        this.captureHandler.HandleCaptureData(data, length);
                        break;
                    }
            }
        }

        /// <summary>
        /// Replaces any earlier interceptor; passing null stops interception.
        /// </summary>
        internal void SetReadDataInterceptor(ReadDataHandler interceptor)
        {
            this.readDataInterceptor = interceptor;
        }

        private ReadDataHandler readDataInterceptor;

        #endregion

        #region capture busy

        /// <summary>
        /// Example: SetCaptureBusy(true) is called at time T. A read at T+0.4 s returns true. A
        /// read at T+1.2 s clears the flag and returns false. Clearing by timeout does not
        /// re-enable decoding, unlike SetCaptureBusy(false).
        /// </summary>
        internal Boolean CaptureBusy
        {
            get
            {
                if (this.captureBusy)
                {
                    // if capture has been busy for too long assume something went wrong and set to false
                    TimeSpan duration = DateTime.Now - this.lastCaptureStartTime;
                    if (duration >= MaxCaptureFailTime)
                    {
                        this.captureBusy = false;
                        return false;
                    }
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Starting records DateTime.Now as the reference for the one-second timeout. Clearing
        /// re-enables the decode handler only when its AutoEnable is set, which the device does
        /// while DecodeEnable is true.
        /// </summary>
        internal void SetCaptureBusy(Boolean busy)
        {
            if (busy)
            {
                this.captureBusy = true;
                this.lastCaptureStartTime = DateTime.Now;
            }
            else
            {
                this.captureBusy = false;

                if (this.DecodeHandler.AutoEnable)
                {
                    this.DecodeHandler.Enabled = true;
                }
            }
        }

        private static readonly TimeSpan MaxCaptureFailTime;
        /// <summary>
        /// Volatile, so a read on another thread sees the latest write.
        /// </summary>
        private volatile Boolean captureBusy;
        private DateTime lastCaptureStartTime;

        static IDReaderDataHandlerV1()
        {
            MaxCaptureFailTime = TimeSpan.FromSeconds(1);
        }

        #endregion

        internal IDReaderDecodeHandlerV1 DecodeHandler
        {
            get { return this.decodeHandler; }
        }

        internal IDReaderCaptureHandlerV1 CaptureHandler
        {
            get { return this.captureHandler; }
        }

        private readonly IDReaderDeviceV1 device;
        private readonly IDReaderDecodeHandlerV1 decodeHandler;
        private readonly IDReaderCaptureHandlerV1 captureHandler;
        private readonly CsrWriteRegBlockRead csrWriteRegBlockRead;
    }
}
