namespace IxteLor.IDReader
{
    /// <summary>
    /// This class is a duplicate of the on in wmrreg.h and must be kept in sync. 
    /// </summary>
    internal class IDReaderRegisters
    {
        // UTR_WREG_STEP_CAPTURE commands
        public const byte UTR_WREG_STEP_CAPTURE = 3;
        /// <summary>
        /// Register numbers are shared with the device firmware header, so values must not change
        /// on one side only.
        /// </summary>
        public const byte UTR_WREG_STEP_DECODE = 7;

        // read register
        public const byte UTR_RREG_BASE = 8;

        public const byte UTR_WREG_READ_BLOCK = 16;

        public const byte UTR_WREG_RING_FLAGS = 32;

        // Shared read-only bits (undocumented debugging bits)
        public const uint UTR_RO_CLEAR = (1 << 0);
        public const uint UTR_RO_RIGHT = (1 << 1);
        public const uint UTR_RO_HOLD = (1 << 2);
        public const uint UTR_RO_OUT_ENABLE = (1 << 3);

        // Value written to the ring interface register when control bits change
        public const byte UTR_WREG_RING_SHIFT = 32 + 1;
        public const byte UTR_WREG_RING_DIV = 32 + 2;
        public const byte UTR_WREG_RING_MEAS = 32 + 3;

        public const byte UTR_WREG_CAPTURE_2 = 32 + 8;

        public const byte UTR_WREG_LASER_DRIVER = 32 + 16;

        // UTR_WREG_LASER_DRIVER bits:
        // Control bits for which lasers are active:
        public const uint UTR_LD_LASER_ENA_ORG = 0;

        public const uint UTR_LD_LASER_ENA_LEN = 8;
        /// <summary>
        /// Low 8 bits, one per laser: (1 &lt;&lt; 8) - 1 = 0xFF, matching UTR_LD_LASER_ENA_ORG 0
        /// and LEN 8.
        /// </summary>
        public const uint UTR_LD_LASER_ENA = ((1 << 8) - 1);

        public const uint UTR_LD_POWER_ENA = (1 << 8);

        // Diagnostic read-only bit
        public const uint UTR_LD_TEST_BIT = (1 << 9);

        // Write-only bits used to program CPLD
        public const uint UTR_LD_WRITE_BIT = (1 << 10);
        /// <summary>
        /// Address field starts at bit 11, one above UTR_LD_WRITE_BIT at bit 10, and spans 4 bits,
        /// bits 11 to 14.
        /// </summary>
        public const uint UTR_LD_ADDR_ORG = 10 + 1;
        public const uint UTR_LD_ADDR_LEN = 4;

        // Control bits for the servo
        public const byte UTR_WREG_NEG = 32;

        public const byte UTR_WREG_ZERO = 0;
        public const byte UTR_WREG_POS = 0;

        public const byte UTR_WREG_DEV_UNLOCK = 32 + 7;

        public const byte UTR_WREG_TESTON = 32 + 18;

        public const byte UTR_WREG_MAX = 32 + 23;

        // Read registers
        public const byte UTR_RREG_DECODE = UTR_RREG_BASE + 1;

        public const byte UTR_RREG_SUBWAVE = UTR_RREG_BASE + 2;
        public const byte UTR_RREG_AUX = UTR_RREG_BASE + 3;

        public const byte UTR_RREG_LASER_DRIVER = UTR_RREG_BASE + 4;

        /// <summary>
        /// Same bit position as UTR_LD_WRITE_BIT; it is read from UTR_RREG_LASER_DRIVER while the
        /// other is written, so they do not clash.
        /// </summary>
        public const uint UTR_LD_OVERLOAD_BIT = (1 << 10);

        // Bit definitions for UTR_RREG_RING_CYCLES
        public const byte UTR_RREG_RING_CYCLES = UTR_RREG_BASE + 5;

        /// <summary>
        /// Low 16 bits carry the cycle count; flags begin at bit 16, so mask before using the
        /// count.
        /// </summary>
        public const uint UTR_RC_COUNT_MASK = 0xffff;
        public const uint UTR_RC_FLAG_MIN = (1 << 16);
        public const uint UTR_RC_FLAG_NOT_MAX = (1 << 17);
        public const uint UTR_RC_FLAG_MEAS_DONE = (1 << 18);
        public const uint UTR_RC_FLAG_OSC = (1 << 19);
        public const uint UTR_RC_FLAG_CLOCK_OUT = (1 << 20);

        public const byte UTR_RREG_DEV_FEATURES = UTR_RREG_BASE + 6;

        public const byte UTR_RREG_MAX = 7;
    }
}
