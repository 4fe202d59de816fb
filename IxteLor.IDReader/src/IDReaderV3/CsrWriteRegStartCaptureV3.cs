namespace IxteLor.IDReader.IDReaderV3
{
    /// <summary>
    /// The CSRREG_STARTCAPTURE_V3 register.
    /// </summary>
    internal class CsrWriteRegStartCaptureV3 : FpgaWriteRegister
    {
        /// <summary>
        /// Backing value for the sync to frame.
        /// </summary>
        private bool syncToFrame;

        /// <summary>
        /// Backing value for the count pulses.
        /// </summary>
        private bool countPulses;

        /// <summary>
        /// Backing value for the capture size.
        /// </summary>
        private uint captureSizeRegister;

        /// <summary>
        /// Initializes a new instance of the <see cref="CsrWriteRegStartCaptureV3"/> class. 
        /// </summary>
        /// <param name="index">
        /// The index.
        /// </param>
        public CsrWriteRegStartCaptureV3(byte index)
            : base(index)
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether sync to frame.
        /// </summary>
        public bool SyncToFrame
        {
            // Bit 31 of the register word; the getter and setter must carry the same Bitfield
            // position.
            [Bitfield(31, 1)]
            get
            {
                return this.syncToFrame;
            }

            [Bitfield(31, 1)]
            set
            {
                this.syncToFrame = value;
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether count pulses.
        /// </summary>
        public bool CountPulses
        {
            // Bit 30, next to SyncToFrame at bit 31, so the two flags never overlap.
            [Bitfield(30, 1)]
            get
            {
                return this.countPulses;
            }

            [Bitfield(30, 1)]
            set
            {
                this.countPulses = value;
            }
        }

        /// <summary>
        /// Gets or sets the capture size register.
        /// </summary>
        public uint CapSizeReg
        {
            // Only the low 16 bits are mapped, so values above 65535 do not fit the field.
            [Bitfield(0, 16)]
            get
            {
                return this.captureSizeRegister;
            }

            [Bitfield(0, 16)]
            set
            {
                this.captureSizeRegister = value;
            }
        }
    }
}
