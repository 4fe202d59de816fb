/*
 * Turns a stream of 16-bit words from an ID reader into lists of ADC sample pulses. Start builds a
 * fresh pulse list, fixes the sample width and pulse length, and then writes the stream,
 * capture-config and start-capture registers. While the state is Capturing, Receive passes each
 * word to ReceiveData, which unpacks it into samples and closes each pulse once it is full.
 * StartPacket decodes the type of each packet from its first word. A Termination packet wraps the
 * collected list in an ADCCapture, hands it to the device's OnCaptureComplete and leaves Start
 * free to run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using IxteLor.Contracts;
using IxteLor.DataSource;
using IxteLor.IDReader.IDReaderV3;
using IxteLor.RFID.Capture;

namespace IxteLor.IDReader.IDReaderV3
{
    internal class CaptureStreamParser : IIDReaderPacketReceiver
    {
        private enum State
        {
            Idle,
            Capturing
        }

        /// <summary>
        /// Values are bits 11–12 of a packet's first word, as StartPacket reads them. The value 1
        /// has no member, so StartPacket throws for it. Unknown (0xf) can't come from that two-bit
        /// field and is only the value before any packet arrives.
        /// </summary>
        internal enum SubPacketType
        {
            StartCapture = 0,
            Continuation = 2,
            Termination = 3,
            Unknown = 0xf
        }

        internal class PulseList : List<IPulse>, IPulseList
        {
        }

        /// <summary>
        /// One pulse's raw samples in arrival order. The IPulse indexer returns each stored int as
        /// a double and Code returns it unchanged; the identity converter keeps the two in
        /// agreement.
        /// </summary>
        internal class Pulse : List<int>, IPulse
        {
            private readonly byte bitDepth;
            private readonly ITimeSource timeSource;

            public Pulse(byte bitDepth, ITimeSource timeSource)
            {
                this.bitDepth = bitDepth;
                this.timeSource = timeSource;
            }

            #region IDataSource Members
            public void Dispose()
            {

            }
            /// <summary>
            /// Hides the List&lt;int&gt; indexer, so through this type the indexer is read-only and
            /// yields double.
            /// </summary>
            public new double this[int index]
            {
                get { return base[index]; }
            }

            public int Length
            {
                get { return Count; }
            }

            public LinearConversion Converter
            {
                get { return LinearConversion.Identity; }
            }

            public byte BitDepth
            {
                get { return bitDepth; }
            }
            #endregion

            public ITimeSource TimeSource
            {
                get { return timeSource; }
            }

            public int Code(int index)
            {
                return base[index];
            }
        }

        private State state = State.Idle;
        private readonly IDReaderDeviceV3 idReaderDevice;

        private SubPacketType subPacketType = SubPacketType.Unknown;

        private PulseList pulses;
        private Pulse curPulse;
        private uint sampleIdx; /* the number of samples of this pulse that are captured (but not yet added to pulse list) */
        private uint samplesPerPulse;
        private int bitsPerSample;
        private uint mask;
        /// <summary>
        /// A single time source shared by every Pulse this parser creates.
        /// </summary>
        private readonly ITimeSource trivialTimeSource = new TrivialTimeSource(1.0, Int32.MaxValue);

        /// <summary>
        /// Only Pulses is given a value here; UnitID and Metadata throw NotSupportedException.
        /// </summary>
        private class ADCCapture : IADCCapture
        {
            private uint samplesPerPulse;
            private DateTime time;
            private IPulseList pulses;


            public ADCCapture(IPulseList pulses)
            {
                this.pulses = pulses;
            }

            #region IADCCapture Members

            public uint SamplesPerPulse
            {
                get { return samplesPerPulse; }
            }

            public DateTime Time
            {
                get { return time; }
            }

            public IPulseList Pulses
            {
                get { return pulses; }
            }

            public ulong UnitID
            {
                get { throw new NotSupportedException(); }
            }

            public IADCCaptureMetadata Metadata
            {
                get { throw new NotSupportedException(); }
            }

            #endregion
        }


        internal CaptureStreamParser([NotNull] IDReaderDeviceV3 idReaderDevice)
        {
            this.idReaderDevice = idReaderDevice;

            csrWriteRegStreamCtrl = idReaderDevice.CsrWriteRegStreamCtrl;
            csrWriteRegStartCapture = idReaderDevice.CsrWriteRegStartCapture;
            csrWriteRegWaveCapConf = idReaderDevice.CsrWriteRegWaveCapConf;
        }

        #region IIDReaderPacketReceiver Members

        /// <summary>
        /// Data words are consumed only while in the Capturing state, which Start sets. The return
        /// value is always false.
        /// </summary>
        public bool Receive(ushort datum)
        {
            switch (state)
            {
                case State.Capturing:
                    ReceiveData(datum);
                    break;
            }
            return false;
        }

        #endregion

        private void DoContinueReceive(ushort packet)
        {
        }

        private void DoStartCapture(ushort firstDatum)
        {
            new CaptureConf(firstDatum);
        }

        /// <summary>
        /// Nulls the field before the callback runs, because Start refuses to begin while pulses is
        /// set. A partly filled curPulse is left out of the result. If no capture is running,
        /// nothing happens.
        /// </summary>
        private void DoFinishCapture(ushort terminationPacket)
        {
            if (pulses != null)
            {
                ADCCapture adcCapture = new ADCCapture(pulses);
                pulses = null;
                idReaderDevice.OnCaptureComplete(adcCapture);
            }
        }

        #region IIDReaderPacketReceiver Members

        public bool StartPacket(ushort firstDatum)
        {
            // Example: 0x1000 >> 11 = 2, which is Continuation; 0x1800 gives 3, which is
            // Termination and makes the method return true; 0x0800 gives 1, which falls to default
            // and throws.
            subPacketType = (SubPacketType)(((firstDatum & 0x1800) >> 11) & 0x3);
            switch (subPacketType)
            {
                case SubPacketType.StartCapture:
                    DoStartCapture(firstDatum);
                    return false;
                case SubPacketType.Continuation:
                    DoContinueReceive(firstDatum);
                    return false;
                case SubPacketType.Termination:
                    DoFinishCapture(firstDatum);
                    return true;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void EndOfFrame(bool goodCrc)
        {
        }


        #endregion

        /// <summary>
        /// Takes samples of bitsPerSample bits, lowest bits first; with 4 bits the datum 0x4321
        /// yields 1, 2, 3 and 4. Because sampleIdx carries over from one word to the next, a pulse
        /// can span several words.
        /// </summary>
        internal void ReceiveData(ushort datum)
        {
            int datumIdx;
            for (datumIdx = 0; datumIdx < 16;)
            {
                uint val = ((uint)datum) & mask;
                datum >>= bitsPerSample;     //Skip on to the next data 
                datumIdx += bitsPerSample;     //number of bits processed from 'datum'

                sampleIdx++;
                curPulse.Add((int)val);
                if (sampleIdx == samplesPerPulse)
                {
                    sampleIdx = 0;
                    pulses.Add(curPulse);
                    curPulse = new Pulse((byte)bitsPerSample, trivialTimeSource);
                }
            }
        }

        #region WaveCapCtrlReg

        private readonly CsrWriteRegWaveCapConf csrWriteRegWaveCapConf;
        #endregion

        #region WaveStartCaptureReg

        private readonly CsrWriteRegStartCaptureV3 csrWriteRegStartCapture;
        #endregion

        /// <summary>
        /// Returns false and changes nothing while an earlier capture's pulses are still held, that
        /// is, until a Termination packet delivers them. Otherwise it sets up the parser state
        /// first and then writes stream control, the capture configuration and start-capture, in
        /// that order.
        /// </summary>
        internal bool Start(int bitsPerSample, uint samplesPerPulse, uint captureLength)
        {
            if (pulses != null) return false;
            pulses = new PulseList();
            curPulse = new Pulse((byte)bitsPerSample, trivialTimeSource);
            this.bitsPerSample = bitsPerSample;
            this.samplesPerPulse = samplesPerPulse;
            // Example: 4 bits gives 2^4 − 1 = 15 (0xF), so each sample keeps the low four bits.
            mask = (uint)(Math.Pow(2, bitsPerSample) - 1);
            state = State.Capturing;

            csrWriteRegStreamCtrl.EnCapStr = true;
            csrWriteRegStreamCtrl.EnStream = true;
            csrWriteRegStreamCtrl.Write();

            csrWriteRegWaveCapConf.BitsPerSample = (uint)bitsPerSample;
            csrWriteRegWaveCapConf.SamplesPerPulse = samplesPerPulse;
            csrWriteRegWaveCapConf.Write();

            csrWriteRegStartCapture.SyncToFrame = true;
            //Start Capture
            csrWriteRegStartCapture.Write();
            return true;
        }

        private readonly CsrWriteRegStreamCtrl csrWriteRegStreamCtrl;
    }
}
