
/*
 * Describes one FPGA write register as a set of named settings, each property tagged with the bit
 * position it occupies. The register index is passed to the FpgaWriteRegister base at
 * construction.
 */
namespace IxteLor.IDReader
{
    internal class CsrWriteRegFeatures : FpgaWriteRegister
    {
        /// <summary>
        /// The index picks which register this layout describes and is forwarded unchanged to the
        /// base constructor.
        /// </summary>
        internal CsrWriteRegFeatures(byte index) : base(index) { }

        /// <summary>
        /// Tagged positions start at 7, so this class claims none of bits 0 through 6.
        /// </summary>
        [Bitfield(7)]
        public bool EnableLaserAlwaysOn { get; set; }

        [Bitfield(8)]
        public bool EnableLaserModulation { get; set; }

        [Bitfield(9)]
        public bool EnableLaserPower { get; set; }

        [Bitfield(10)]
        public bool EnablePreampPower { get; set; }

        [Bitfield(11)]
        public bool EnableTuneClock { get; set; }

        [Bitfield(12)]
        public bool EnableFitCapture { get; set; }

        [Bitfield(13)]
        public bool EnableConvolveCapture { get; set; }

        [Bitfield(14)]
        public bool EnableExternalTune { get; set; }

        [Bitfield(15)]
        public bool EnableDCDC5VPower { get; set; }

        [Bitfield(16)]
        public bool EnableLaserLow { get; set; }

        [Bitfield(17)]
        public bool EnableLaserOsc { get; set; }

        /// <summary>
        /// Position 18 is skipped, so no property here claims it.
        /// </summary>
        [Bitfield(19)]
        public bool Enable250Rules { get; set; }

        [Bitfield(20)]
        public bool EnableMonitorClock { get; set; }

        [Bitfield(21)]
        public bool EnableMonitorLaser { get; set; }

        [Bitfield(22)]
        public bool EnableMonitorSync { get; set; }

        [Bitfield(23)]
        public bool EnableDualPolarity { get; set; }

        /// <summary>
        /// Channel is the only uint here, the rest are bool; the next tagged position is 28,
        /// leaving bits 25 through 27 unnamed.
        /// </summary>
        [Bitfield(24)]
        public uint Channel { get; set; }

        [Bitfield(28)]
        public bool EnableAmpPowerSync { get; set; }

        [Bitfield(29)]
        public bool EnableDigitalPowerSync { get; set; }
    }
}
