/*
 * Abstract base for ADC captures: subclasses supply time, pulses, unit ID and samples per pulse,
 * while the metadata is a settable slot held here for any subclass.
 */
using System;

namespace IxteLor.RFID.Capture
{
    public abstract class ADCCaptureBase : IADCCapture
    {
        /// <summary>
        /// Null until assigned through Metadata; nothing in this class sets it.
        /// </summary>
        private IADCCaptureMetadata metadata;

        public abstract DateTime Time
        {
            get;
        }

        public abstract IPulseList Pulses
        {
            get;
        }

        public abstract UInt64 UnitID
        {
            get;
        }

        public IADCCaptureMetadata Metadata
        {
            get
            {
                return this.metadata;
            }
            set
            {
                this.metadata = value;
            }
        }

        public abstract uint SamplesPerPulse
        { 
            get; 
        }
    }
}
