namespace IxteLor.IDReader
{
    /// <summary>
    /// Values are DAC channel indices sent to the device; renumbering would drive the wrong output.
    /// </summary>
    internal enum DACIndexEnum
    {
        /// <summary>
        /// Used for the Laser 'Offset' control.
        /// </summary>
        DACX_LASER_OFFSET = 0,

        /// <summary>
        /// This corresponds to the IDReaderFX2 LASER 'Monitor Diode' slider.
        /// </summary>
        DACX_MONITOR_DIODE = 1,

        /// <summary>
        /// This corresponds to the IDReaderFX2 LASER 'Laser Modulation' slider.
        /// </summary>
        DACX_LASER_MOD = 2,

        /// <summary>
        /// This corresponds to the IDReaderFX2 LASER 'Laser 2' (hidden) slider.
        /// </summary>
        DACX_LASER_MOD2 = 3
    }
}
