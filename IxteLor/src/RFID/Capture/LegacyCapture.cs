using System;
using System.Collections.Generic;
using System.Linq;

namespace IxteLor.RFID.Capture
{
    /// <summary>
    /// Class to make it possible to build Captures from Lite9 data.
    /// It's called 'legacy' to reserve LiteCapture to represent a 'light
    /// weight' Capture class which doesn't include the headers, something
    /// that's needed for better compression.
    /// </summary>
    public class LegacyCapture
    {
        private IList<UInt32> pulses;
        private readonly UInt64 unitId;
        private DateTime time;

        public LegacyCapture(IList<UInt32> pulses, UInt64 unitId, DateTime time)
        {
            // The caller's list is kept by reference, not copied, so later changes to it show
            // through Pulses.
            this.pulses = pulses;
            this.unitId = unitId;
            this.time = time;
        }

        public UInt64 UnitID
        {
            get
            {
                return this.unitId;
            }
        }

        public IList<UInt32> Pulses
        {
            get
            {
                return this.pulses;
            }
        }

        public DateTime Time
        {
            get
            {
                return this.time;
            }
        }
    }
}
