using System;
using System.Collections.Generic;
namespace IxteLor.RFID.Capture
{
    /// <summary>
    /// One raw ADC capture of a read, stored as a pulse list with SamplesPerPulse samples in each
    /// pulse.
    /// </summary>
    public interface IADCCapture
    {
        UInt32 SamplesPerPulse { get; }

        DateTime Time { get; }

        IPulseList Pulses { get; }

        UInt64 UnitID { get; }

        IADCCaptureMetadata Metadata { get; }
    }

    public interface IADCCaptureMetadata
    {
        // RFID ID currently in the device.  Normally only available when the tag is in the reader.
        // 0 means unknown.

        UInt64 ExpectedMTID { get; }

        /// <summary>
        /// Where the reader was placed when the capture was taken.
        /// </summary>
        ReaderPosition ReaderPosition { get; }

        // List of tags to be added to the metadata.

        IList<String> Tags { get; }
    }
}
