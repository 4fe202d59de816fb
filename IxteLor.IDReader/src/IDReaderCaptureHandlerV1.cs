/*
 * Runs one legacy capture at a time. A start call marks the data handler busy, sizes a word array
 * and programs the device registers. Incoming raw blocks are then copied into that array as 32-bit
 * words until the requested count is reached. At that point the busy flag is cleared and the
 * finished array goes to the device.
 */
using System;
using System.Diagnostics;

namespace IxteLor.IDReader
{
    internal class IDReaderCaptureHandlerV1
    {
        internal const uint MaxCaptureLength = 512;

        uint packetsLeft;

        readonly IDReaderDataHandlerV1 dataHandler;
        readonly IDReaderDeviceV1 device;
        readonly CsrWriteRegBlockRead csrWriteRegBlockRead;
        readonly CsrWriteRegStartCapture csrWriteRegStartCapture;

        uint[] curLegacyData;
        int curIdx;

        internal bool StartLegacyCapture(uint captureLength, uint captureType)
        {
            // Only one capture may run; a second start while busy returns false and leaves the
            // current capture untouched.
            if (dataHandler.CaptureBusy)
                return false;
            dataHandler.SetCaptureBusy(true);
            packetsLeft = captureLength;
            curLegacyData = new uint[captureLength];
            curIdx = 0;
            DoStartCapture(captureLength, captureType);
            return true;
        }

        internal bool StartLegacyCapture(uint captureLength)
        {
            return StartLegacyCapture(captureLength, 0);
        }

        void DoStartCapture(uint captureLength, uint captureType)
        {
            // The block-read register is written twice, first with Enable cleared and then set, so
            // the enable bit goes from low to high with state and count already in place.
            csrWriteRegStartCapture.Write(captureType);
            csrWriteRegBlockRead.State = BlockReadState.Capture;
            csrWriteRegBlockRead.Count = captureLength;
            csrWriteRegBlockRead.Enable = false;
            csrWriteRegBlockRead.Write();
            csrWriteRegBlockRead.Enable = true;
            csrWriteRegBlockRead.Write();
        }

        public IDReaderCaptureHandlerV1(IDReaderDeviceV1 device, IDReaderDataHandlerV1 dataHandler)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            this.device = device;
            csrWriteRegStartCapture = device.CsrWriteRegStartCapture;
            this.dataHandler = dataHandler;
            csrWriteRegBlockRead = device.CsrWriteRegBlockRead;
        }

        unsafe internal void HandleCaptureData(byte* data, uint length)
        {
            // Data that arrives with no capture in progress, or after one has finished, is
            // dropped.
            if (curLegacyData == null)
                return;

            uint* values = (uint*)data;
            uint valuesLen = length / 4;
            uint extraBytes = length - valuesLen * 4;
            if (extraBytes > 0 && Debugger.IsAttached)
                Debugger.Break();
            for (uint i = 0; i < valuesLen; ++i)
            {
                if (packetsLeft == 0)
                    break;
                uint res = *values;
                curLegacyData[curIdx++] = res;
                ++values;
                --packetsLeft;
            }
            // curLegacyData is cleared before the busy flag and the callback, so later blocks are
            // ignored and OnCaptureComplete may start a new capture; for example, a length of 128
            // fed by 256-byte blocks (64 words each) completes on the second block.
            if (packetsLeft == 0)
            {
                uint[] cpy = curLegacyData;
                curLegacyData = null;
                dataHandler.SetCaptureBusy(false);
                device.OnCaptureComplete(cpy);
            }
        }
    }
}
