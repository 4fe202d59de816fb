/*
 * Holds three unsigned register fields as plain stored values, each tagged with a Bitfield
 * attribute, and passes its constructor index unchanged to the FpgaWriteRegister base.
 */
using System;
using PostSharp.Aspects;
using System.Windows;

namespace IxteLor.IDReader.IDReaderV3
{
    #region CsrWriteReg Definitions
    class CsrWriteRegWaveCapConf : FpgaWriteRegister
    {
        /// <summary>
        /// The index goes only to the base constructor; this class keeps no copy.
        /// </summary>
        public CsrWriteRegWaveCapConf(Byte index)
            : base(index)
        {
        }

        uint fSourceSelect;
        /// <summary>
        /// The setters store any UInt32 as given, with no masking or range check against the
        /// Bitfield arguments.
        /// </summary>
        [Bitfield(8, 3)]
        public UInt32 SourceSelect { get { return fSourceSelect; } set { fSourceSelect = value; } }

        uint fSamplesPerPulse;
        [Bitfield(4, 3)]
        public UInt32 SamplesPerPulse { get { return fSamplesPerPulse; } set { fSamplesPerPulse = value; } }

        uint fBitsPerSample;
        [Bitfield(0, 4)]
        public UInt32 BitsPerSample { get { return fBitsPerSample; } set { fBitsPerSample = value; } }
    }
    #endregion // CsrWriteReg Definitions
}
