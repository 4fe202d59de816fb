/*
 * Holds pulsing settings in plain fields and tags every property accessor with a Bitfield position
 * and width inside a 24-byte block given to ParameterStruct. Read as start and width, the ranges
 * follow one another within each 32-bit word: for example, DetectCycleLength at 96 plus 20 bits
 * reaches 116, where DecodeDutyCycle begins. The getters and setters only read and write their
 * fields, with no packing or range checks of their own.
 */
#pragma warning disable 1591

namespace IxteLor.IDReader
{
    using System;

    internal sealed class PulsingParameters : ParameterStruct
    {
        /// <summary>
        /// 24 bytes give 192 bits, enough for the highest range, TimeoutCycleLength, which ends at
        /// bit 160 + 26 = 186.
        /// </summary>
        internal const int ByteCount = 24;

        private bool continuousDecodeEnable = false;
        private bool tuneDataDownloadEnable = false;
        private bool decodeLimitEnable = false;
        private bool decodeTimeoutEnable = false;
        private PulsingFeaturesEnum features;

        private UInt32 restCycleLength = 0;
        private UInt32 decodeCycleLength = 0;
        private UInt32 detectCycleLength = 0;
        private UInt32 decodeDutyCycle = 0;
        private UInt32 detectDutyCycle = 0;
        private UInt32 binTarget = 0;
        private UInt32 repeatTarget = 0;
        private UInt32 decodeLimit = 0;
        private UInt32 decodeTimeout = 0;
        private UInt32 timeoutCycleLength = 0;

        public PulsingParameters() : base(ByteCount) { }

        public Boolean ContinuousDecodeEnable
        {
            [Bitfield(0, 1)]
            get { return this.continuousDecodeEnable; }

            [Bitfield(0, 1)]
            set { this.continuousDecodeEnable = value; }
        }

        public Boolean TuneDataDownloadEnable
        {
            [Bitfield(1, 1)]
            get { return this.tuneDataDownloadEnable; }

            [Bitfield(1, 1)]
            set { this.tuneDataDownloadEnable = value; }
        }

        public Boolean DecodeLimitEnable
        {
            [Bitfield(2, 1)]
            get { return this.decodeLimitEnable; }

            [Bitfield(2, 1)]
            set { this.decodeLimitEnable = value; }
        }

        public Boolean DecodeTimeoutEnable
        {
            [Bitfield(3, 1)]
            get { return this.decodeTimeoutEnable; }

            [Bitfield(3, 1)]
            set { this.decodeTimeoutEnable = value; }
        }

        /// <summary>
        /// Covers bits 0 to 3, the same bits as the four Boolean flags, but keeps its own field, so
        /// setting it leaves those flags unchanged and setting them leaves it unchanged.
        /// </summary>
        internal PulsingFeaturesEnum Features
        {
            [Bitfield(0, 4)]
            get { return this.features; }

            [Bitfield(0, 4)]
            set { this.features = value; }
        }

        /// <summary>
        /// A 20-bit range holds at most 1,048,575, yet the setter stores any UInt32 as given.
        /// </summary>
        public UInt32 RestCycleLength
        {
            [Bitfield(32, 20)]
            get { return this.restCycleLength; }

            [Bitfield(32, 20)]
            set { this.restCycleLength = value; }
        }

        public UInt32 DecodeCycleLength
        {
            [Bitfield(64, 20)]
            get { return this.decodeCycleLength; }

            [Bitfield(64, 20)]
            set { this.decodeCycleLength = value; }
        }

        public UInt32 DetectCycleLength
        {
            [Bitfield(96, 20)]
            get { return this.detectCycleLength; }

            [Bitfield(96, 20)]
            set { this.detectCycleLength = value; }
        }

        /// <summary>
        /// Shares the word starting at bit 96 with DetectCycleLength; each duty cycle takes 5 bits
        /// for values 0 to 31, and bits 126 and 127 are left unmapped.
        /// </summary>
        public UInt32 DecodeDutyCycle
        {
            [Bitfield(116, 5)]
            get { return this.decodeDutyCycle; }

            [Bitfield(116, 5)]
            set { this.decodeDutyCycle = value; }
        }

        public UInt32 DetectDutyCycle
        {
            [Bitfield(121, 5)]
            get { return this.detectDutyCycle; }

            [Bitfield(121, 5)]
            set { this.detectDutyCycle = value; }
        }

        /// <summary>
        /// Bin target, repeat target, decode limit and decode timeout fill bits 128 to 153 with 10,
        /// 4, 6 and 6 bits, so their largest values are 1,023, 15, 63 and 63.
        /// </summary>
        public UInt32 BinTargetParameter
        {
            [Bitfield(128, 10)]
            get { return this.binTarget; }

            [Bitfield(128, 10)]
            set { this.binTarget = value; }
        }

        public UInt32 RepeatTargetParameter
        {
            [Bitfield(138, 4)]
            get { return this.repeatTarget; }

            [Bitfield(138, 4)]
            set { this.repeatTarget = value; }
        }

        public UInt32 DecodeLimit
        {
            [Bitfield(142, 6)]
            get { return this.decodeLimit; }

            [Bitfield(142, 6)]
            set { this.decodeLimit = value; }
        }

        public UInt32 DecodeTimeout
        {
            [Bitfield(148, 6)]
            get { return this.decodeTimeout; }

            [Bitfield(148, 6)]
            set { this.decodeTimeout = value; }
        }

        /// <summary>
        /// The 26-bit range allows values up to 67,108,863.
        /// </summary>
        public UInt32 TimeoutCycleLength
        {
            [Bitfield(160, 26)]
            get { return this.timeoutCycleLength; }

            [Bitfield(160, 26)]
            set { this.timeoutCycleLength = value; }
        }
    }
}
