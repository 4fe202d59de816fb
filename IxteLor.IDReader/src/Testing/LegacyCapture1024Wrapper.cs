/*
 * Test subclass that checks the legacy 1024-pulse capture. VerifyCapture1024 blocks until the next
 * CaptureComplete event and reports whether that capture held exactly 1024 pulses.
 */
namespace IxteLor.IDReader.Testing
{
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    using IxteLor.RFID.Capture;

    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1126:PrefixLocalCallsWithThis")]
    internal class LegacyCapture1024Wrapper : IDReaderDeviceV2
    {
        private bool testResult;

        private readonly EventWaitHandle testWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        internal LegacyCapture1024Wrapper(IDReaderFX2Interface devInterface)
            : base(devInterface)
        {
        }

        public bool StartTestCapture1024()
        {
            return DataHandler.CaptureHandler.StartLegacyCapture(1024, 1);
        }

        /// <summary>
        /// Verify that Capture1024 command works as expected by palcing scanner in 
        /// Capture1024 mode and verifying that the next capture is 1024 pulses. 
        /// </summary>
        public bool VerifyCapture1024()
        {
            // The handler is attached before the capture starts, so a capture that completes at
            // once is still seen.
            this.CaptureComplete += this.TestCaptureHandler;

            testWaitHandle.Reset();
            testResult = false;

            if (!StartTestCapture1024())
            {
                return false;
            }

            // There is no timeout, so this returns only after a capture has arrived.
            testWaitHandle.WaitOne();

            return testResult;
        }

        private void TestCaptureHandler(object sender, IADCCapture adcCapture)
        {
            // The result is stored before the handle is set, so the waiting thread reads it. The
            // handler removes itself, so only the first capture after the start counts.
            testResult = (adcCapture.Pulses.Count == 1024);
            this.CaptureComplete -= this.TestCaptureHandler;
            testWaitHandle.Set();
        }
    }
}
