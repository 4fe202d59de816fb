/*
 * Extends the V1 reader with pulsing, duty and decode-timing registers, a device-features read
 * register and a V2 laser, and reports client version 2. The V2 registers are created by field
 * initializers, which run before the V1 constructor. They are registered only in this constructor
 * body, after V1 has built the laser and started the input pipe. Laser setup differs from V1:
 * stored laser and pulsing settings are applied only when they can be recalled, with no fallback
 * defaults.
 */
namespace IxteLor.IDReader
{
    #region using

    using System;

    #endregion

    internal class IDReaderDeviceV2 : IDReaderDeviceV1, ILaserV2Host
    {
        #region method overrides

        /// <summary>
        /// Runs from the V1 constructor. At that point this class's registers exist, but its
        /// constructor body has not yet registered them.
        /// </summary>
        protected override ILaser InitLaser()
        {
            return new LaserV2(this);
        }

        /// <summary>
        /// The two recalls are independent: either group of settings can be applied without the
        /// other, and if both fail nothing is written.
        /// </summary>
        protected override void SetLaserParameters()
        {
            if (this.Laser.SettingsInterface.Recall())
            {
                this.Laser.SettingsInterface.Set();
            }
            if (this.Laser.PulsingSettingsInterface.Recall())
            {
                this.Laser.PulsingSettingsInterface.Set();
            }
        }

        #endregion

        #region fields

        // writes
        private readonly CsrWriteRegPulsingFeatures csrWriteRegPulsingFeatures = new CsrWriteRegPulsingFeatures(9);
        private readonly CsrWriteRegDetectDuty csrWriteRegDetectDuty = new CsrWriteRegDetectDuty(55);
        private readonly CsrWriteRegDecodeDuty csrWriteRegDecodeDuty = new CsrWriteRegDecodeDuty(56);
        private readonly CsrWriteRegRestLength csrWriteRegRestLength = new CsrWriteRegRestLength(57);
        private readonly CsrWriteRegDetectLength csrWriteRegDetectLength = new CsrWriteRegDetectLength(58);
        private readonly CsrWriteRegDecodeLength csrWriteRegDecodeLength = new CsrWriteRegDecodeLength(59);
        private readonly CsrWriteRegBinTarget csrWriteRegBinTarget = new CsrWriteRegBinTarget(60);
        private readonly CsrWriteRegRepeatTarget csrWriteRegRepeatTarget = new CsrWriteRegRepeatTarget(61);
        private readonly CsrWriteRegDecodeLimit csrWriteRegDecodeLimit = new CsrWriteRegDecodeLimit(62);
        private readonly CsrWriteRegDecodeTimeout csrWriteRegDecodeTimeout = new CsrWriteRegDecodeTimeout(63);
        private readonly CsrWriteTimeoutLength csrWriteTimeoutLength = new CsrWriteTimeoutLength(50);

        // reads
        private readonly DeviceFeaturesReadRegister deviceFeaturesReadRegister = new DeviceFeaturesReadRegister();

        #endregion

        #region constructor

        /// <summary>
        /// Registers each of the eleven write registers and the features read register, all built
        /// before the base constructor ran.
        /// </summary>
        internal IDReaderDeviceV2(IDReaderFX2Interface devInterface)
            : base(devInterface)
        {
            // writes
            InitWriteRegister(this.csrWriteRegBinTarget);
            InitWriteRegister(this.csrWriteRegDecodeDuty);
            InitWriteRegister(this.csrWriteRegDecodeLength);
            InitWriteRegister(this.csrWriteRegDecodeLimit);
            InitWriteRegister(this.csrWriteRegDecodeTimeout);
            InitWriteRegister(this.csrWriteRegDetectDuty);
            InitWriteRegister(this.csrWriteRegDetectLength);
            InitWriteRegister(this.csrWriteRegPulsingFeatures);
            InitWriteRegister(this.csrWriteRegRepeatTarget);
            InitWriteRegister(this.csrWriteRegRestLength);
            InitWriteRegister(this.csrWriteTimeoutLength);

            // reads
            InitReadRegister(this.deviceFeaturesReadRegister);
        }

        #endregion

        #region properties

        public override UInt32 ClientVersion
        {
            get { return 2; }
        }

        /// <summary>
        /// These accessors hand out the same register instances the constructor registered, so
        /// callers can change and write them directly.
        /// </summary>
        public CsrWriteRegPulsingFeatures CsrWriteRegPulsingFeatures
        {
            get { return this.csrWriteRegPulsingFeatures; }
        }

        public CsrWriteRegDetectDuty CsrWriteRegDetectDuty
        {
            get { return this.csrWriteRegDetectDuty; }
        }

        public CsrWriteRegDecodeDuty CsrWriteRegDecodeDuty
        {
            get { return this.csrWriteRegDecodeDuty; }
        }

        public CsrWriteRegRestLength CsrWriteRegRestLength
        {
            get { return this.csrWriteRegRestLength; }
        }

        public CsrWriteRegDetectLength CsrWriteRegDetectLength
        {
            get { return this.csrWriteRegDetectLength; }
        }

        public CsrWriteRegDecodeLength CsrWriteRegDecodeLength
        {
            get { return this.csrWriteRegDecodeLength; }
        }

        public CsrWriteRegBinTarget CsrWriteRegBinTarget
        {
            get { return this.csrWriteRegBinTarget; }
        }

        public CsrWriteRegRepeatTarget CsrWriteRegRepeatTarget
        {
            get { return this.csrWriteRegRepeatTarget; }
        }

        public CsrWriteRegDecodeLimit CsrWriteRegDecodeLimit
        {
            get { return this.csrWriteRegDecodeLimit; }
        }

        public CsrWriteRegDecodeTimeout CsrWriteRegDecodeTimeout
        {
            get { return this.csrWriteRegDecodeTimeout; }
        }

        public CsrWriteTimeoutLength CsrWriteTimeoutLength
        {
            get { return this.csrWriteTimeoutLength; }
        }

        public DeviceFeaturesReadRegister DeviceFeaturesReadRegister
        {
            get { return this.deviceFeaturesReadRegister; }
        }

        public Boolean LaserParamsWithinUpperPowerLimits()
        {
            return false;
        }

        #endregion
    }
}
