/*
 * Adapts a LegacyCapture to the ADCCaptureBase contract, forwarding its time and unit ID and
 * exposing its raw pulse values through a LegacyPulseList built once at construction.
 */
using System;

namespace IxteLor.RFID.Capture
{
    /// <summary>
    /// Class to wrap the so-called 'legacy' LegacyCapture class.
    /// </summary>
    public class LegacyCaptureWrapper : ADCCaptureBase
    {
        private readonly LegacyCapture legacyCapture;
        private readonly IPulseList pulseList;

        public LegacyCaptureWrapper(LegacyCapture legacyCapture)
        {
            if(legacyCapture == null)
            {
                throw new ArgumentNullException("legacyCapture");
            }
            this.legacyCapture = legacyCapture;
            // Built once here, so Pulses returns the same list object on every call.
            pulseList = new LegacyPulseList(legacyCapture.Pulses);
        }

        public override DateTime Time
        {
            get 
            {
                return this.legacyCapture.Time;
            }
        }

        public override IPulseList Pulses
        {
            get 
            {
                return this.pulseList;
            }
        }

        public override UInt64 UnitID
        {
            get
            {
                return legacyCapture.UnitID;
            }
        }

        public override uint SamplesPerPulse
        {
            get 
            {
                // Fixed at 32 whatever the wrapped data holds; the value is not read from the
                // capture.
                return 32;
            }
        }
    }
}
