/*
 * Polls the reader for decode data and turns each 32-bit decode word into a tracked ID read.
 * Setting Enabled starts a timer that fires at once and then every 250 ms. On each enabled tick it
 * requests a 512-word block read in Decode state, unless a capture is busy. DecodeHandler feeds a
 * raw buffer word by word through one shared decode struct. timeBase and lastDecodeTime carry time
 * state across words until Reset clears them.
 */
using PostSharp.Patterns.Diagnostics;
using System;
using System.Threading;

namespace IxteLor.IDReader
{
    internal class IDReaderDecodeHandlerV1 : DecodeHandlerBase
    {
        const int UTR_FX_WIDTH = 2;

        readonly IDReaderDataHandlerV1 dataHandler;
        readonly IDReaderDecodeStructV1 theDecodeWordStruct = new IDReaderDecodeStructV1();
        uint timeBase;
        uint lastDecodeTime;
        IDReaderDeviceV1 device;
        readonly Timer checkDecodeFIFOTimer;
        const int CheckDecodeFIFOInterval = 250;
        bool enabled;
        readonly CsrWriteRegBlockRead csrWriteRegBlockRead;
        readonly double fpgaClockHz;

        public IDReaderDecodeHandlerV1(IDReaderDeviceV1 device,
            IDReaderDataHandlerV1 dataHandler)
            : base(device.OnRead)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            this.device = device;
            this.dataHandler = dataHandler;
            // The infinite due time keeps the timer idle until StartDecode changes it.
            this.checkDecodeFIFOTimer = new Timer(OnCheckDecodeFIFOTimer, this,
                TimeSpan.FromMilliseconds(Timeout.Infinite),
                TimeSpan.FromMilliseconds(CheckDecodeFIFOInterval));
            this.csrWriteRegBlockRead = device.CsrWriteRegBlockRead;
            this.fpgaClockHz = this.device.FPGAClockHz;
        }

        internal void Reset()
        {
            timeBase = 0;
            lastDecodeTime = 0; // Just for safety
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                // Any assignment, including false, restarts the timer; false only makes each tick
                // return early.
                enabled = value;
                StartDecode();
            }
        }

        void StartDecode()
        {
            checkDecodeFIFOTimer.Change(TimeSpan.Zero,
                TimeSpan.FromMilliseconds(CheckDecodeFIFOInterval));
        }

        public bool AutoEnable { get; set; }

        /// <summary>
        /// Stops the poll for good; the device calls this when it is disposed.
        /// </summary>
        internal void Dispose()
        {
            checkDecodeFIFOTimer.Dispose();
        }

        static void OnCheckDecodeFIFOTimer(object state)
        {
            ((IDReaderDecodeHandlerV1)state).OnCheckDecodeFIFOTimer();
        }

        [SilentException]
        void OnCheckDecodeFIFOTimer()
        {
            if (!enabled)
            {
                return;
            }

            // A busy capture clears enabled, so polling stays off until Enabled is set again.
            if (dataHandler.CaptureBusy)
            {
                enabled = false;
                return;
            }

            // Depends on protocol knowledge that each read gets 512 words
            csrWriteRegBlockRead.Count = 512;
            csrWriteRegBlockRead.State = BlockReadState.Decode;
            csrWriteRegBlockRead.Enable = true;
            csrWriteRegBlockRead.Write();
        }

        void ProcessDecodeWord()
        {
            if (theDecodeWordStruct.Tag == 0) // Reads only
            {
                // Time X in From Lsb: 5 - 24
                uint time5 = theDecodeWordStruct.TimeXRShift5;
                // A smaller time than the last one means the counter wrapped; for example, last
                // 1000 then 3 increments timeBase.
                if (lastDecodeTime > time5)
                {
                    timeBase++;
                }
                lastDecodeTime = time5;

                // The read is stamped with the host clock, not with timeBase or the word's own
                // time.
                double currentCaptureTime = DateTime.Now.Ticks / TicksPerMillisecond;

                TrackRead(theDecodeWordStruct.ID, currentCaptureTime, 1);
            }
            else // Time rollover and/or factory data words
            {
                // Time: Bits 0-5 from LSB: 1 - 16, which are reversed
                timeBase = theDecodeWordStruct.Time;
                // Zeroing it means the next read word is never taken for a wrap.
                lastDecodeTime = 0; // Just for safety
            }
        }

        public unsafe void DecodeHandler(byte* data, uint length)
        {
            uint* dataPtr = (uint*)data;
            // Trailing bytes past a multiple of four are ignored; for example, length 10 gives 2
            // words.
            uint wordCount = length / 4;
            for (uint i = 0; i < wordCount; i++)
            {
                theDecodeWordStruct.SetULong(0, 32, *dataPtr);
                ProcessDecodeWord();
                dataPtr++;
            }
        }
    }
}
