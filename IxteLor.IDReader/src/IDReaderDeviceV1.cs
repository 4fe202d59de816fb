/*
 * Drives the first version of the reader hardware. It owns the feature, block-read and
 * start-capture write registers and a flags read register, switches the laser and its power rails,
 * and limits capture to 1-bit depth and 512-length frames. Construction registers these registers,
 * builds the laser through the overridable InitLaser, creates the data handler and then hooks the
 * input pipe's reads to it, so incoming buffers are routed to decoding or capture. Decoding is
 * turned on and off through DecodeEnable, which recalls stored strobes and drives the decode
 * handler's enable flags. Completed captures come back through OnCaptureComplete, which raises the
 * legacy event and then passes a wrapped result to the base class.
 */
namespace IxteLor.IDReader
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using IxteLor.RFID;
    using IxteLor.RFID.Capture;
    using IxteLor.USB;

    #endregion

    internal class IDReaderDeviceV1 : IDReaderDeviceV1Base, ILaserV1Host
    {
        #region methods

        /// <summary>
        /// Called from the constructor before the data handler exists. An override in a subclass
        /// runs before that subclass's constructor body, though the subclass's field initializers
        /// have already run.
        /// </summary>
        protected virtual ILaser InitLaser()
        {
            return new LaserV1(this);
        }

        #endregion

        #region fields

        /// <summary>
        /// Offsets into the device's user record; only USER_FLAGS_USER_OFFSET is used here, by the
        /// user-flags parameter host.
        /// </summary>
        internal const UInt32 LASER_PARAM_USER_OFFSET = 56;
        internal const UInt32 PULSING_PARAM_USER_OFFSET = 80;
        internal const UInt32 USER_FLAGS_USER_OFFSET = 84;

        private readonly UserFlagsParameterHost userFlagsParameterHost;
        private readonly ILaser laser;

        #endregion

        #region constructor

        /// <summary>
        /// The data handler is created after the registers and the laser. The pipe's read handler
        /// is attached before StartReading is called, so buffers are routed from the first read.
        /// When there is no input pipe, nothing is read or routed.
        /// </summary>
        internal unsafe IDReaderDeviceV1(IDReaderFX2Interface devInterface)
            : base(devInterface)
        {
            // writes
            InitWriteRegister(this.csrWriteRegFeatures);
            InitWriteRegister(this.csrWriteRegBlockRead);
            InitWriteRegister(this.csrWriteRegStartCapture);

            // reads
            InitReadRegister(this.FlagsReadRegister);

            // params
            this.userFlagsParameterHost = new UserFlagsParameterHost(this.FX2Interface, USER_FLAGS_USER_OFFSET);

            // strobes
            this.readonlyActiveStrobes = new ReadOnlyCollection<StrobeSet>(this.activeStrobes);
            // Read-only views over the one-slot strobe arrays of the base class; they reflect
            // later writes to those arrays.
            this.readonlyStoredStrobes = new ReadOnlyCollection<StrobeSet>(this.storedStrobes);

            // laser
            this.laser = this.InitLaser();

            // data handling
            this.dataHandler = new IDReaderDataHandlerV1(this);
            if (inputPipe != null)
            {
                inputPipe.SetReadHandler(this.DataHandler.HandleReadData);
                inputPipe.StartReading();
            }
        }

        #endregion

        /// <summary>
        /// The decode poll is stopped first, so it sends nothing once the device is disposed.
        /// </summary>
        public override void Dispose()
        {
            this.DataHandler.DecodeHandler.Dispose();
            base.Dispose();
        }

        #region properties

        public override UInt32 ClientVersion
        {
            get { return 1; }
        }

        public override ILaser Laser
        {
            get { return this.laser; }
        }

        /// <summary>
        /// Laser power is first written off on its own. Then strobes are recalled and laser
        /// parameters applied. All remaining feature bits, with laser power enabled, go to the
        /// device in one final write.
        /// </summary>
        public override void StartLaser()
        {
            // ensure laser is off
            this.csrWriteRegFeatures.EnableLaserPower = false;
            this.csrWriteRegFeatures.Write();

            this.RecallStrobes();
            this.SetLaserParameters();

            this.csrWriteRegFeatures.EnableDigitalPowerSync = true;
            this.csrWriteRegFeatures.EnableAmpPowerSync = true;
            this.csrWriteRegFeatures.Enable250Rules = false;
            this.csrWriteRegFeatures.EnableLaserModulation = true;
            this.csrWriteRegFeatures.EnableDualPolarity = false;
            this.csrWriteRegFeatures.EnableDCDC5VPower = true;
            this.csrWriteRegFeatures.EnablePreampPower = true;
            this.csrWriteRegFeatures.EnableLaserPower = true;
            this.csrWriteRegFeatures.Write();
        }

        /// <summary>
        /// Laser power is switched off in its own write before the preamp and 5 V supplies are
        /// switched off in a second write.
        /// </summary>
        public override void StopLaser()
        {
            this.csrWriteRegFeatures.EnableLaserPower = false;
            this.csrWriteRegFeatures.Write();
            this.csrWriteRegFeatures.EnablePreampPower = false;
            this.csrWriteRegFeatures.EnableDCDC5VPower = false;
            this.csrWriteRegFeatures.Write();
        }

        /// <summary>
        /// Stored parameters are used when Recall succeeds. Only when it returns false are the
        /// fixed defaults filled in and applied, and those defaults are not stored back here.
        /// </summary>
        protected override void SetLaserParameters()
        {
            var paramHost = this.Laser.SettingsInterface;
            if (paramHost.Recall())
            {
                paramHost.Set();
                return;
            }

            LaserParameters laserParameters = paramHost.Settings;
            laserParameters.Offset = 3300;
            laserParameters.Mod = 4095;
            laserParameters.Mod2 = 3000;
            laserParameters.DiodeRef = 4095;
            paramHost.Set();
        }

        internal FlagsReadRegister FlagsReadRegister
        {
            get { return this.flagsReadRegister; }
        }

        public override IList<UInt32> AvailableCaptureBitDepths
        {
            get { return AvailableBitDepths; }
        }

        private static readonly IList<UInt32> AvailableBitDepths = new[] {1u};

        /// <summary>
        /// Only bit depth 1 is accepted (for example, 8 throws ArgumentException), and for it the
        /// frame length is always 512.
        /// </summary>
        public override UInt32 GetSingleFrameCaptureLength(UInt32 bitDepth)
        {
            if (bitDepth != 1)
            {
                const String message = "bitDepth {0} not supported by this device";
                throw new ArgumentException(String.Format(message, bitDepth), "bitDepth");
            }
            return 512;
        }

        /// <summary>
        /// Same bit-depth rule as above; the limit comes from the capture handler's constant.
        /// </summary>
        public override UInt32 GetMaxCaptureLength(UInt32 bitDepth)
        {
            if (bitDepth != 1)
            {
                const String message = "bitDepth {0} not supported by this device";
                throw new ArgumentException(String.Format(message, bitDepth), "bitDepth");
            }
            return IDReaderCaptureHandlerV1.MaxCaptureLength;
        }

        #region decoding

        /// <summary>
        /// The decode handler is reset only after the base class has written the new masks and
        /// turned convolution back on.
        /// </summary>
        public override void SetActiveStrobeSet(UInt32 channelPosNegId, StrobeSet strobeSet)
        {
            base.SetActiveStrobeSet(channelPosNegId, strobeSet);
            this.DataHandler.DecodeHandler.Reset();
        }

        protected override void SetChannel(UInt32 channel)
        {
            this.csrWriteRegFeatures.Channel = channel;
            this.csrWriteRegFeatures.Write();
        }

        private Boolean decodeEnable;

        /// <summary>
        /// Setting the current value does nothing. Enabling recalls the stored strobes, which
        /// writes their masks and turns convolution on, then sets AutoEnable so
        /// SetCaptureBusy(false) turns decoding back on after each capture. Disabling clears both
        /// flags and writes convolution off.
        /// </summary>
        public override Boolean DecodeEnable
        {
            get { return this.decodeEnable; }
            set
            {
                if (this.decodeEnable == value)
                {
                    return;
                }
                this.decodeEnable = value;
                if (this.decodeEnable)
                {
                    this.RecallStrobes();
                    this.DataHandler.DecodeHandler.AutoEnable = true;
                    this.DataHandler.DecodeHandler.Enabled = true;
                }
                else
                {
                    this.DataHandler.DecodeHandler.AutoEnable = false;
                    this.DataHandler.DecodeHandler.Enabled = false;
                    this.csrWriteRegInitFlags.EnableConvolution = false;
                    this.csrWriteRegInitFlags.Write();
                }
            }
        }

        #endregion

        #region capture

        /// <summary>
        /// The data handler calls this interceptor before the length check and dispatch of every
        /// buffer.
        /// </summary>
        public override void SetReadDataInterceptor(ReadDataHandler interceptor)
        {
            this.DataHandler.SetReadDataInterceptor(interceptor);
        }

        /// <summary>
        /// The delegate is copied to a local so the null check and the call use the same snapshot
        /// even if a handler is removed meanwhile. The legacy event fires before the base-class
        /// notification.
        /// </summary>
        internal void OnCaptureComplete(IList<UInt32> completedData)
        {
            LegacyCaptureCompletionHandler eventHandler = this.captureCompleteEvent;
            var result = new LegacyCapture(completedData, this.UnitID, DateTime.Now);
            if (eventHandler != null)
            {
                eventHandler(this, result);
            }
            var wrapper = new LegacyCaptureWrapper(result);
            base.OnCaptureComplete(wrapper);
        }

        internal IDReaderDataHandlerV1 DataHandler
        {
            get { return this.dataHandler; }
        }

        private readonly IDReaderDataHandlerV1 dataHandler;
        private LegacyCaptureCompletionHandler captureCompleteEvent;

        public double FPGAClockHz
        {
            get { return 30; }
        }

        #region decode repeat

        /// <summary>
        /// The decode handler itself serves as the repeat filter.
        /// </summary>
        public override IDecodeRepeatFilter DecodeFilter
        {
            get { return this.dataHandler.DecodeHandler; }
        }

        #endregion

        #region perform single capture

        /// <summary>
        /// Bit depth must be 1 and length must be 512; otherwise an ArgumentException names the
        /// failing parameter.
        /// </summary>
        public override Boolean StartCapture(UInt32 bitDepth, UInt32 captureLength)
        {
            if (bitDepth != 1)
            {
                const String message = "bitDepth {0} not supported by this device";
                throw new ArgumentException(String.Format(message, bitDepth), "bitDepth");
            }
            if (captureLength != 512)
            {
                const String message = "captureLength must be {0}, was {1}";
                var msg = String.Format(message, 512u, captureLength);
                throw new ArgumentException(msg, "captureLength");
            }
            return this.DataHandler.CaptureHandler.StartLegacyCapture(512, 0);
        }

        #endregion

        /// <summary>
        /// Lock-free add and remove. Each loop builds a new delegate from the value last read and
        /// swaps it in only if the field still holds that value, retrying when another thread
        /// changed it in between.
        /// </summary>
        public event LegacyCaptureCompletionHandler LegacyCaptureComplete
        {
            add
            {
                LegacyCaptureCompletionHandler comparand, eventHandler = this.captureCompleteEvent;
                do
                {
                    comparand = eventHandler;
                    var combination = (LegacyCaptureCompletionHandler) Delegate.Combine(comparand, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.captureCompleteEvent, combination,
                                                                                comparand);
                } while ((Object) eventHandler != (Object) comparand);
            }
            remove
            {
                LegacyCaptureCompletionHandler comparand, eventHandler = this.captureCompleteEvent;
                do
                {
                    comparand = eventHandler;
                    var removal = (LegacyCaptureCompletionHandler) Delegate.Remove(comparand, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.captureCompleteEvent, removal,
                                                                                comparand);
                } while ((Object) eventHandler != (Object) comparand);
            }
        }

        /// <summary>
        /// Unlike StartCapture, this takes no arguments and checks nothing before starting.
        /// </summary>
        public virtual Boolean StartLegacyCapture()
        {
            return this.DataHandler.CaptureHandler.StartLegacyCapture(512);
        }

        internal CsrWriteRegFeatures CsrWriteRegFeatures
        {
            get { return this.csrWriteRegFeatures; }
        }

        internal CsrWriteRegBlockRead CsrWriteRegBlockRead
        {
            get { return this.csrWriteRegBlockRead; }
        }

        internal CsrWriteRegStartCapture CsrWriteRegStartCapture
        {
            get { return this.csrWriteRegStartCapture; }
        }

        #endregion

        #region params

        public UserFlagsParameterHost UserFlagsParameterHost
        {
            get { return this.userFlagsParameterHost; }
        }

        #endregion

        #endregion

        #region fields

        // writes
        private readonly CsrWriteRegFeatures csrWriteRegFeatures = new CsrWriteRegFeatures(1);
        /// <summary>
        /// Register addresses are set here. Field initializers run before the base constructor, so
        /// these instances exist when the constructor body registers them.
        /// </summary>
        private readonly CsrWriteRegBlockRead csrWriteRegBlockRead = new CsrWriteRegBlockRead(IDReaderRegisters.UTR_WREG_READ_BLOCK);
        private readonly CsrWriteRegStartCapture csrWriteRegStartCapture = new CsrWriteRegStartCapture(2);

        // reads
        private readonly FlagsReadRegister flagsReadRegister = new FlagsReadRegister(8);

        #endregion
    }
}
