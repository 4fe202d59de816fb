/*
 * Splits a block of sampled ADC data into fixed-size pulses of samplesPerPulse consecutive samples
 * each. The constructor derives the pulse count from the data length, and GetPulse uses
 * GetPulseIndices to turn a pulse number into an inclusive sample range before building a Pulse
 * over it.
 */
using System;

namespace IxteLor.RFID.Capture
{
    //this implementation,  represents a coupling of our captured data, timestamp of when it was captured, 
    //and the methods for returning the same
    public class ADCCapture : ADCCaptureBase
    { 
        readonly IDataSource data;
        readonly uint pulseCount;
        readonly int sampleCount;
        readonly uint samplesPerPulse;
        readonly DateTime time;
        readonly ulong unitId;
        readonly PulseList pulses;

        public ADCCapture(IDataSource data, uint samplesPerPulse, DateTime time, ulong unitId)
        {
            this.data = data;
            this.samplesPerPulse = samplesPerPulse;
            this.time = time;
            this.unitId = unitId;
            this.sampleCount = data.Length;
            // Only whole pulses count: 250 samples at 100 per pulse gives floor(2.5) = 2, and the
            // trailing 50 samples fall in no pulse.
            this.pulseCount = (uint)Math.Floor(sampleCount / (double)samplesPerPulse);
            pulses = new PulseList(this);
        }

        public override DateTime Time { get { return time; } }

        public override IPulseList Pulses { get { return pulses; } }

        public override ulong UnitID { get { return unitId; } }

        public uint PulseCount { get { return pulseCount; } }

   
        public bool GetPulseIndices(uint pulseIndex, ref int start, ref int end)
        {
            // Indices are written before the bounds check, so callers receive them even when false
            // is returned; pulse 1 at 100 per pulse gives start 100 and inclusive end 199.
            start = (int)(pulseIndex * samplesPerPulse);
            end = (int)(start + samplesPerPulse - 1);
            if (pulseIndex >= pulseCount)
                return false;
            return true;
        }

        public IPulse GetPulse(uint pulseIndex)
        {
            int start = 0;
            int end = 0;
            if (false == GetPulseIndices(pulseIndex, ref start, ref end))
                return null;

            return new Pulse(this, start, end);
        }

        public override uint SamplesPerPulse { get { return samplesPerPulse; } }

        public IDataSource Data { get { return data; } }
    }
}
