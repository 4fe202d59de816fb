namespace IxteLor.IDReader.IDReaderV3
{
    using IxteLor.IDReader;
    using IxteLor.RFID;

    /// <summary>
    /// Host for the <see cref="FlagsV2"/> port.
    /// </summary>    
    internal class UserFlagsParameterHostV2 : UserFlagsParameterHost
    {
        /// <summary>
        /// The <see cref="CSRREG_DECODECONTROL"/> register instance.
        /// </summary>
        private readonly CsrWriteRegDecodeControl csrWriteRegDecodeControl;

        /// <summary>
        /// The decode repeat filter.
        /// </summary>
        private readonly IDecodeRepeatFilter decodeRepeatFilter;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserFlagsParameterHostV2"/> class.
        /// </summary>
        /// <param name="fx2Interface">
        /// The FX2 Interface for data transport.
        /// </param>
        /// <param name="userFlagsUserOffset">
        /// The user flags user offset.
        /// </param>
        /// <param name="csrWriteRegDecodeControl">
        /// The csr write register decode control.
        /// </param>
        /// <param name="decodeRepeatFilter">
        /// The decode repeat filter.
        /// </param>
        public UserFlagsParameterHostV2(
            IDReaderFX2Interface fx2Interface,
            uint userFlagsUserOffset,
            CsrWriteRegDecodeControl csrWriteRegDecodeControl,
            IDecodeRepeatFilter decodeRepeatFilter)
            : base(fx2Interface, userFlagsUserOffset)
        {
            this.csrWriteRegDecodeControl = csrWriteRegDecodeControl;
            this.decodeRepeatFilter = decodeRepeatFilter;
        }

        /// <inheritdoc />
        public override void Set()
        {
            // The base settings are written first, then the decode control register is filled from
            // the same Settings and written to the device in one step.
            base.Set();
            // Inversion is only applied from InvertA2DIn when no tune file information is used;
            // otherwise the register is told to ignore that flag.
            this.csrWriteRegDecodeControl.UseInvertA2DIn = !Settings.UseTuneFileInfo;
            this.csrWriteRegDecodeControl.InvertA2DIn = Settings.InvertA2DIn;
            // Nothing reaches the hardware until Write is called, so both fields above must be set
            // before this line.
            this.csrWriteRegDecodeControl.Write();

            // configure the repeat filter
            if (Settings.IsMinRepeatCountSet())
            {
                // The casts assume the settings hold non-negative counts; a negative value would
                // wrap to a large uint.
                this.decodeRepeatFilter.MinRepeatCount = (uint)Settings.MinRepeatCount;
                // When no minimum repeat count is set, the filter keeps whatever values it already
                // had.
                this.decodeRepeatFilter.MinRepeatCountLegacy = (uint)Settings.MinRepeatCountLegacy;
            }
        }
    }
}
