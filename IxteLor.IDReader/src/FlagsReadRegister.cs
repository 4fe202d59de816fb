
namespace IxteLor.IDReader
{
    /*******************************************************************************/
    /// <summary>
    /// FlagsReadRegister
    /// </summary>
    /*******************************************************************************/
    internal class FlagsReadRegister : FpgaReadRegister
    {
        /*******************************************************************************/
        /*******************************************************************************/
        /// <summary>
        /// FlagsReadRegister constructor
        /// </summary>
        /// <param name="index"> Register index number </param>
        /*******************************************************************************/
        public FlagsReadRegister(byte index)
            : base(index) { }

        /*******************************************************************************/
        /// <summary>
        /// DecodeReady, Flag
        /// 10k comparator output, GO_NO_GO<br />
        /// The common GO-NO-GO comparator has been triggered.<br />
        /// will be cleared in fpga_read whenever ready bit focus is on...
        /// </summary>
        /*******************************************************************************/
        [Bitfield(0,1)]
        public bool DecodeReady { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// SubwaveReady, Flag
        /// Common Subwave valid<br />
        /// The common Subwave calculation has been triggered.<br />
        /// will be cleared in fpga_read whenever ready bit focus is on...
        /// </summary>
        /*******************************************************************************/
        [Bitfield(1,1)]
        public bool SubwaveReady { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// BlockReadBusy, Flag
        /// read busy with block data, flag is clear after data is requested<br />
        /// read<br />
        /// set bitCLR16 to clear after requested read from 25 data lines<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block read to retrieve data
        /// </summary>
        /*******************************************************************************/
        [Bitfield(7,1)]
        public bool BlockReadBusy { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableLaserModulation, Flag
        /// Laser Modulation Enable<br />
        /// Power Enable <br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable laser modulation and real time power spectrum calculation in DSP<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(8,1)]
        public bool EnableLaserModulation { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableLaserPower, Flag
        /// Enable laser power<br />
        /// Laser power supply output fed into output variable capacitor<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable laser power supply<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(9,1)]
        public bool EnableLaserPower { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnablePreampPower, Flag
        /// Enable preamp power (+-5V) and set trans-impedance gain -+5V = +500mV<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable preamp power<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(10,1)]
        public bool EnablePreampPower { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableTuneClock, Flag
        /// Clock synthesizer<br />
        /// Enable adjacent-channel tune-clock output<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable adjacent-channel tune-clock<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(11,1)]
        public bool EnableTuneClock { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableFitCapture, Flag
        /// Create fit spectrum<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable fit capture<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(12,1)]
        public bool EnableFitCapture { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableConvolveCapture, Flag
        /// Create convolve spectrum, subtract from fit spectrum<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable convolve capture<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(13,1)]
        public bool EnableConvolveCapture { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableExternalTune, Flag
        /// Use external channel tune<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable external tuning<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(14,1)]
        public bool EnableExternalTune { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableDCDC5VPower, Flag
        /// DC-DC 5V converter on supply, off digital<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable 5.0V Supply<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(15,1)]
        public bool EnableDCDC5VPower { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableLaserLow, Flag
        /// Enable low laser oscillator power<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable laser 30mA<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(16,1)]
        public bool EnableLaserLow { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableLaserOsc, Flag
        /// Modulates-Chops Light From Laser Source<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable osc 0.45Hz-0.85Hz<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(17,1)]
        public bool EnableLaserOsc { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// LaserSelect, Select Programmable
        /// ND:YAG Laser (0) or Green Laser (1)<br />
        /// read<br />
        /// </summary>
        /*******************************************************************************/
        [Bitfield(18,1)]
        public uint LaserSelect { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// Enable250Rules, Flag
        /// ND:YAG Laser Software Rules<br />
        /// read<br />
        /// 0x21,
        /// send PRF 13 laser pulse to chop and stay within laser 250 day life time<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(19,1)]
        public bool Enable250Rules { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableMonitorClock, Flag
        /// Tune Clock Analog Comparator Tick Clocks<br />
        /// read<br />
        /// 0x21,
        /// send turn clock monitoring data capture in FPGA on or off bitEn16<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(20,1)]
        public bool EnableMonitorClock { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableMonitorLaser, Flag
        /// Laser Flash Analog Comparator Tick Clocks<br />
        /// read<br />
        /// 0x21,
        /// send turn laser monitoring data capture in FPGA on or off bitEn16<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(21,1)]
        public bool EnableMonitorLaser { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableMonitorSync, Flag
        /// Master Tick Clock Activates Synchronous Blocks<br />
        /// read<br />
        /// 0x21,
        /// send turn sync monitoring data capture in FPGA on or off bitEn16<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(22,1)]
        public bool EnableMonitorSync { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableDualPolarity, Flag
        /// Seek Sign Inversion from previous channel dark<br />
        /// read<br />
        /// 0x21,
        /// send polarity inversion bitEn16<br />
        /// should use controller SPI to check for read special cases<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(23,1)]
        public bool EnableDualPolarity { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// Channel, Select Programmable
        /// HBV future channel settings for new coin readers<br />
        /// read<br />
        /// </summary>
        /*******************************************************************************/
        [Bitfield(24,1)]
        public uint Channel { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableAmpPowerSync, Flag
        /// Amp Power Synchronous
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable amp power sync<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(28,1)]
        public bool EnableAmpPowerSync { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableDigitalPowerSync, Flag
        /// Digital Power Synchronous
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable digital power sync<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(29,1)]
        public bool EnableDigitalPowerSync { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// EnableIrTransceiver, Flag
        /// Enable IR Transceiver<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to enable IR tranceiver<br />
        /// should use computer block write to set
        /// </summary>
        /*******************************************************************************/
        [Bitfield(30,1)]
        public bool EnableIrTransceiver { get; private set; }

        /*******************************************************************************/
        /// <summary>
        /// Power2Good, Flag
        /// Digital Power Good<br />
        /// read<br />
        /// 0x21,
        /// send bitEn16 to read digital power good<br />
        /// should use computer block read to query
        /// </summary>
        /*******************************************************************************/
        [Bitfield(31,1)]
        public bool Power2Good { get; private set; }

    }
}
