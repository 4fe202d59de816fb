/*
 * Runs a version-3 ID reader over its FX2 interface: it owns the device's control registers,
 * routes incoming packets to decode parsers, and feeds decoded IDs into a repeat-filtering
 * tracker. The constructor works in a fixed order: packet receivers, register setup, a first clock
 * write, tracker, user flags and laser, and only then the input pipe, so every packet already has
 * a handler. The host clock is written to the device in units of 256 ticks, split across a high
 * and a low register, and rewritten every 15 minutes. A one-shot 32-second heartbeat timer is
 * rearmed by time-stamp updates and raises a critical error when the device's time stamps fall
 * behind. Laser start and stop, channel choice and decode streaming all set flags on shared
 * register objects and then write them.
 */
using System;
using IxteLor.USB;
using IxteLor.Contracts;
using IxteLor.Checksum;
using IxteLor.RFID;
using System.Threading;

namespace IxteLor.IDReader.IDReaderV3
{
    class IDReaderDeviceV3 : IDReaderDeviceV1Base, ILaserV2Host, ILaserV1Host
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(IDReaderDeviceV3));
        #region Registers
        internal CsrWriteRegFeatures CsrWriteRegFeatures { get { return csrWriteRegFeatures; } }
        internal CsrWriteRegBlockRead CsrWriteRegBlockRead { get { return csrWriteRegBlockRead; } }
        internal CsrWriteRegPulsingFeatures CsrWriteRegPulsingFeatures { get { return csrWriteRegPulsingFeatures; } }
        internal CsrWriteRegDetectDuty CsrWriteRegDetectDuty { get { return csrWriteRegDetectDuty; } }
		internal CsrWriteRegDecodeDuty CsrWriteRegDecodeDuty { get { return csrWriteRegDecodeDuty; } }
		internal CsrWriteRegRestLength CsrWriteRegRestLength { get { return csrWriteRegRestLength; } }
		internal CsrWriteRegDetectLength CsrWriteRegDetectLength { get { return csrWriteRegDetectLength; } }
		internal CsrWriteRegDecodeLength CsrWriteRegDecodeLength { get { return csrWriteRegDecodeLength; } }
		internal CsrWriteRegBinTarget CsrWriteRegBinTarget { get { return csrWriteRegBinTarget; } }
		internal CsrWriteRegRepeatTarget CsrWriteRegRepeatTarget { get { return csrWriteRegRepeatTarget; } }
		internal CsrWriteRegDecodeLimit CsrWriteRegDecodeLimit { get { return csrWriteRegDecodeLimit; } }
		internal CsrWriteRegDecodeTimeout CsrWriteRegDecodeTimeout { get { return csrWriteRegDecodeTimeout; } }
		internal CsrWriteTimeoutLength CsrWriteTimeoutLength { get { return csrWriteTimeoutLength; } }
        internal CsrWriteRegStreamCtrl CsrWriteRegStreamCtrl { get { return csrWriteRegStreamCtrl; } }
		internal CsrWriteRegTimeLo CsrWriteRegTimeLo { get { return csrWriteRegTimeLo; } }
		internal CsrWriteRegTimeHi CsrWriteRegTimeHi { get { return csrWriteRegTimeHi; } }
		internal CsrWriteRegWaveCapConf CsrWriteRegWaveCapConf { get { return csrWriteRegWaveCapConf; } }
		internal CsrWriteRegStartCaptureV3 CsrWriteRegStartCapture { get { return csrWriteRegStartCapture; } }
        internal CsrWriteRegDecodeControl CsrWriteRegDecodeControl { get { return csrWriteRegDecodeControl; } }

        internal FlagsReadRegister FlagsReadRegister { get { return flagsReadRegister; } }

        public DeviceFeaturesReadRegister DeviceFeaturesReadRegister { get { return deviceFeaturesReadRegister; } }

        /// <summary>
        /// Reloads the stored laser settings before checking, so the result reflects what is saved,
        /// not what was last pushed. Example: Offset 2800, Mod 1500, Mod2 900 gives a sum of 2400
        /// and 2800 &gt;= 1500, so it returns true; Mod2 1100 makes the sum 2600 and it returns
        /// false.
        /// </summary>
        public bool LaserParamsWithinUpperPowerLimits()
        {
            LaserParameterHost settingsInterface = laser.SettingsInterface;
            settingsInterface.Recall();
            LaserParameters laserParameters = settingsInterface.Settings;

            if (laserParameters.Offset > 3000) return false;
            if (laserParameters.Mod + laserParameters.Mod2 > 2500) return false;
            if (laserParameters.Offset < laserParameters.Mod) return false;
            return true;
        }

		readonly IDReaderPacketParser dataHandler = new IDReaderPacketParser();

		readonly CsrWriteRegFeatures csrWriteRegFeatures = new CsrWriteRegFeatures(1);
		readonly CsrWriteRegBlockRead csrWriteRegBlockRead = new CsrWriteRegBlockRead(IDReaderRegisters.UTR_WREG_READ_BLOCK);
		readonly CsrWriteRegPulsingFeatures csrWriteRegPulsingFeatures = new CsrWriteRegPulsingFeatures(9);
		readonly CsrWriteRegDetectDuty csrWriteRegDetectDuty = new CsrWriteRegDetectDuty(55);
		readonly CsrWriteRegDecodeDuty csrWriteRegDecodeDuty = new CsrWriteRegDecodeDuty(56);
		readonly CsrWriteRegRestLength csrWriteRegRestLength = new CsrWriteRegRestLength(57);
		readonly CsrWriteRegDetectLength csrWriteRegDetectLength = new CsrWriteRegDetectLength(58);
		readonly CsrWriteRegDecodeLength csrWriteRegDecodeLength = new CsrWriteRegDecodeLength(59);
		readonly CsrWriteRegBinTarget csrWriteRegBinTarget = new CsrWriteRegBinTarget(60);
		readonly CsrWriteRegRepeatTarget csrWriteRegRepeatTarget = new CsrWriteRegRepeatTarget(61);
		readonly CsrWriteRegDecodeLimit csrWriteRegDecodeLimit = new CsrWriteRegDecodeLimit(62);
		readonly CsrWriteRegDecodeTimeout csrWriteRegDecodeTimeout = new CsrWriteRegDecodeTimeout(63);
		readonly CsrWriteTimeoutLength csrWriteTimeoutLength = new CsrWriteTimeoutLength(50);
        readonly CsrWriteRegStreamCtrl csrWriteRegStreamCtrl = new CsrWriteRegStreamCtrl(26);
		readonly CsrWriteRegTimeLo csrWriteRegTimeLo = new CsrWriteRegTimeLo(24);
		readonly CsrWriteRegWaveCapConf csrWriteRegWaveCapConf = new CsrWriteRegWaveCapConf(27);
		readonly CsrWriteRegStartCaptureV3 csrWriteRegStartCapture = new CsrWriteRegStartCaptureV3(2);
		readonly CsrWriteRegDecodeControl csrWriteRegDecodeControl = new CsrWriteRegDecodeControl(23);

		readonly FlagsReadRegister flagsReadRegister = new FlagsReadRegister(8);
        readonly DeviceFeaturesReadRegister deviceFeaturesReadRegister = new DeviceFeaturesReadRegister();
		#endregion
		
		/// <summary>
		/// Order matters here: the decode parser must exist before receivers are registered and
		/// before the TimeHi register is built from it, and every register must be initialised
		/// before WriteCurrentTimeToDevice writes TimeHi and TimeLo.
		/// </summary>
		internal unsafe IDReaderDeviceV3(IDReaderFX2Interface devInterface)
			: base(devInterface)
		{
			decodePacketParser = new DecodePacketParser(
				OnDecodePacket,
				OnDecodeRepeatPacket,
                OnTimeStampUpdateReceived
				);

			// The three receivers all feed the parser that holds the decode, repeat and time-stamp
			// callbacks passed in just above.
			DataHandler.RegisterReceiver(0, DecodePacketParser);
			DataHandler.RegisterReceiver(224, DecodePacketParser.TimeStampUpdateReceiver);
			DataHandler.RegisterReceiver(DecodeRepeatPacketParser.PacketID, DecodePacketParser.RepeatPacketParser);

            InitWriteRegister(csrWriteRegFeatures);
			InitWriteRegister(csrWriteRegBlockRead);
			InitWriteRegister(csrWriteRegBinTarget);
			InitWriteRegister(csrWriteRegDecodeDuty);
			InitWriteRegister(csrWriteRegDecodeLength);
			InitWriteRegister(csrWriteRegDecodeLimit);
			InitWriteRegister(csrWriteRegDecodeTimeout);
			InitWriteRegister(csrWriteRegDetectDuty);
			InitWriteRegister(csrWriteRegDetectLength);
			InitWriteRegister(csrWriteRegPulsingFeatures);
			InitWriteRegister(csrWriteRegRepeatTarget);
			InitWriteRegister(csrWriteRegRestLength);
			InitWriteRegister(csrWriteTimeoutLength);
			InitWriteRegister(csrWriteRegStreamCtrl);
			InitWriteRegister(csrWriteRegWaveCapConf);
			InitWriteRegister(csrWriteRegStartCapture);
			// Built here rather than as a field initializer because it needs DecodePacketParser,
			// which only exists once the constructor has assigned it.
			csrWriteRegTimeHi = new CsrWriteRegTimeHi(25, DecodePacketParser);
			InitWriteRegister(csrWriteRegTimeHi);
			InitWriteRegister(csrWriteRegTimeLo);
			InitWriteRegister(csrWriteRegDecodeControl);
            
			InitReadRegister(flagsReadRegister);
			InitReadRegister(deviceFeaturesReadRegister);

			captureStreamParser = new CaptureStreamParser(this);
            
			WriteCurrentTimeToDevice();

			// The tracker must exist before the user-flags host, which takes it as an argument.
			decodeTracker = new DecodeHandlerV3(this);

			userFlagsParameterHost = new UserFlagsParameterHostV2(this.FX2Interface, IDReaderDeviceV1.USER_FLAGS_USER_OFFSET, csrWriteRegDecodeControl, decodeTracker);
			laser = new LaserV2(this);
			DeviceFeaturesReadRegister.Read();
			// Only devices reporting minor version 2 or later have their stored user flags and
			// pulsing settings read back here; older ones keep the tracker's default repeat
			// counts.
			if (DeviceFeaturesReadRegister.MinorVersion >= 2)
			{
				userFlagsParameterHost.Recall();
				UserFlags userFlags = userFlagsParameterHost.Settings;
				if (!userFlags.PulsingParamsNotSet)
				{
					laser.PulsingSettingsInterface.Recall();
					PulsingParameters settings = laser.PulsingSettingsInterface.Settings;
                    uint RepeatTargetParameter = settings.RepeatTargetParameter;
                    // Example: a stored RepeatTargetParameter of 5 sets both minimum repeat counts
                    // to 8.
                    uint MinRepeatCount = RepeatTargetParameter + 3;

					decodeTracker.MinRepeatCount = MinRepeatCount;
                    decodeTracker.MinRepeatCountLegacy = MinRepeatCount;
				}
			}

            // One-shot timer: a period of -1 ms disables repetition, so it fires once after 32 s
            // unless OnTimeStampUpdateReceived pushes it back first.
            heartbeatTimer = new Timer(OnHeartbeatLost, null, HeartbeatTimeout, TimeSpan.FromMilliseconds(-1));

			// Reading starts only after every receiver and register is in place, so early packets
			// reach a ready parser.
			if (inputPipe != null)
			{
				inputPipe.SetReadHandler(DataHandler.HandleReadData);
                
				inputPipe.StartReading();
			}

            // Runs first after 15 minutes, since the constructor has already written the clock
            // once.
            updateTimestampTimer = new Timer(OnUpdateTimestamp, null, UpdateTimestampInterval, UpdateTimestampInterval);
		}

        readonly DecodePacketParser decodePacketParser;
        readonly CaptureStreamParser captureStreamParser;
        readonly Timer heartbeatTimer;
        readonly Timer updateTimestampTimer;
        readonly CsrWriteRegTimeHi csrWriteRegTimeHi;
        readonly UserFlagsParameterHost userFlagsParameterHost;
        readonly LaserV2 laser;

        static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(32);
        static readonly TimeSpan UpdateTimestampInterval = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Caches the last value given to DecodeEnable so the setter writes the stream register
        /// only when the value changes.
        /// </summary>
        bool decodeEnable;
        readonly DecodeHandlerV3 decodeTracker;

        public override void Dispose()
		{
		    updateTimestampTimer.Dispose();
            base.Dispose();
            heartbeatTimer.Dispose();
		}

        /// <summary>
        /// Retries up to 100 times, one second apart, until writing both time registers takes at
        /// most 200 ms, because a slow write makes the half-delay correction in
        /// WriteCurrentTimeToDevice inaccurate. All exceptions are caught and logged, so none
        /// escapes this timer callback.
        /// </summary>
        private void OnUpdateTimestamp(object state)
        {
            try
            {
                const int TRIES = 100;
                for (int i = 0; i < TRIES; ++i)
                {
                    int milliseconds = Environment.TickCount;
                    WriteCurrentTimeToDevice();
                    int elapsed = Environment.TickCount - milliseconds;
                    if (elapsed <= 200)
                    {
                        return;
                    }
                    
                    log.WarnFormat("Update timestamp took {0} milliseconds", elapsed);
                    Thread.Sleep(1000);
                }

                log.Error("Error updating timestamp with 200 milliseconds accuracy.");
            }
            catch (Exception e)
            {
                log.Error("Error updating timestamp", e);
            }
        }

		/// <summary>
		/// TimeHi receives bits 40 and up of the host ticks and TimeLo bits 8 to 39, so together
		/// they hold ticks / 256, the same unit OnHeartbeatLost shifts back by 8.
		/// </summary>
		private void WriteCurrentTimeToDevice()
		{
            DateTime time1 = DateTime.Now;
            long ticks = time1.Ticks;

            ulong tickTemp = (ulong)(ticks >> 40);
            csrWriteRegTimeHi.TimeHi = (uint)tickTemp;
            csrWriteRegTimeHi.Write();

			// get best guess of what time it is on device (assumes host and device have their
			// times close enough to be good enough <shrug> )

			TimeSpan timeSpan = DateTime.Now - time1;
			// Half the time taken by the TimeHi write estimates one-way delay. Example: a 2 ms
			// write (20000 ticks) moves the TimeLo value 10000 ticks, 1 ms, ahead of the time it
			// is read.
			long halfDeltaTime = timeSpan.Ticks/2;

			time1 = DateTime.Now;
			ticks = time1.Ticks;
			time1 = new DateTime(ticks + halfDeltaTime);
			ticks = time1.Ticks;


			csrWriteRegTimeLo.TimeLo = (uint)(0xffffffffL & (ticks >> 8));  // necessary to go to /256 as decode packet deals in dec64
			csrWriteRegTimeLo.Write();
		}

        /// <summary>
        /// Each time-stamp update restarts the one-shot heartbeat countdown at the full 32 s.
        /// </summary>
        private void OnTimeStampUpdateReceived()
        {
            heartbeatTimer.Change(HeartbeatTimeout, TimeSpan.FromMilliseconds(-1));
        }

        /// <summary>
        /// With the time-stamp stream off no updates are expected, so the timer is simply rearmed.
        /// Otherwise the device's last time stamp, shifted back from 1/256 ticks to ticks, is
        /// compared with the host clock, and only a gap longer than 32 s raises a critical error.
        /// </summary>
        private void OnHeartbeatLost(object state)
        {
            if (!csrWriteRegStreamCtrl.EnTmStmpStr)
            {
                OnTimeStampUpdateReceived();
                return;
            }

            ulong ticks = (decodePacketParser.timeStampUpdateParser.CurTimeStamp << 8);
            
            DateTime lastSeen = new DateTime((long)ticks);
            DateTime now = DateTime.Now;
            TimeSpan timeSpan = now.Subtract(lastSeen);
            if (timeSpan <= HeartbeatTimeout)
            {
                return;
            }

            OnCriticalError(this, new CriticalErrorEventArgs(UnitID));
        }

		public override uint ClientVersion
		{
			get { return 3; }
		}

		public override ILaser Laser
		{
			get { return laser; }
		}

		/// <summary>
		/// Laser power is written off first, so strobes and laser parameters are loaded while the
		/// laser is off, and the final write turns the power stages and laser on in one register
		/// update.
		/// </summary>
		public override void StartLaser()
		{
			// change state to HW_RESET in V1
			CsrWriteRegFeatures.EnableLaserPower = false;
			CsrWriteRegFeatures.Write();
            RecallStrobes();
			SetLaserParameters();

			// set HW_ENABLE in V1: following setting is same as 2nd last state except removing the HW_RESET flag

			CsrWriteRegFeatures.EnableDigitalPowerSync = true;
			CsrWriteRegFeatures.EnableAmpPowerSync = true;
			CsrWriteRegFeatures.Enable250Rules = false;
			CsrWriteRegFeatures.EnableLaserModulation = true;
			CsrWriteRegFeatures.EnableDualPolarity = false;
			CsrWriteRegFeatures.EnableDCDC5VPower = true;
			CsrWriteRegFeatures.EnablePreampPower = true;
			CsrWriteRegFeatures.EnableLaserPower = true;
			CsrWriteRegFeatures.Write();
		}

		/// <summary>
		/// Two separate writes make sure laser power is off before the preamp and 5 V supply are
		/// dropped.
		/// </summary>
		public override void StopLaser()
		{
			CsrWriteRegFeatures.EnableLaserPower = false;
			CsrWriteRegFeatures.Write();
			CsrWriteRegFeatures.EnablePreampPower = false;
			CsrWriteRegFeatures.EnableDCDC5VPower = false;
			CsrWriteRegFeatures.Write();
		}

		/// <summary>
		/// Each settings block is pushed to the device only when its Recall returns true.
		/// </summary>
		protected override void SetLaserParameters()
		{
			if (Laser.SettingsInterface.Recall())
				Laser.SettingsInterface.Set();
			if (Laser.PulsingSettingsInterface.Recall())
				Laser.PulsingSettingsInterface.Set();
		}

		protected override void SetChannel(uint channel)
		{
			csrWriteRegFeatures.Channel = channel;
			csrWriteRegFeatures.Write();
		}

		public override bool DecodeEnable
		{
			get
			{
				return decodeEnable;
			}
			set
			{
				if (decodeEnable == value)
					return;
				decodeEnable = value;
				// Enabling also turns on the time-stamp stream, which makes OnHeartbeatLost start
				// checking time stamps.
				if (decodeEnable)
				{
					RecallStrobes();
					
					CsrWriteRegStreamCtrl.EnStream = true;
					CsrWriteRegStreamCtrl.EnTestDecStr = false;
					CsrWriteRegStreamCtrl.EnDecStr = true;
					CsrWriteRegStreamCtrl.EnTmStmpStr = true;
					CsrWriteRegStreamCtrl.RepeatFrequency = RepeatIDPacketFrequency.High;
					CsrWriteRegStreamCtrl.PreRepeatCount = PreRepeatCount.Three;
					CsrWriteRegStreamCtrl.Write();
				}
				else
				{
					CsrWriteRegStreamCtrl.EnDecStr = false;
					CsrWriteRegStreamCtrl.Write();
				}
			}
		}

		public override void SetActiveStrobeSet(uint channelPosNegId, StrobeSet strobeSet)
		{
			base.SetActiveStrobeSet(channelPosNegId, strobeSet);
		}

		public override void SetReadDataInterceptor(IxteLor.USB.ReadDataHandler interceptor)
		{
			DataHandler.SetReadDataInterceptor(interceptor);
		}

		internal IDReaderPacketParser DataHandler
		{
			get { return dataHandler; }
		}

		internal DecodePacketParser DecodePacketParser
		{
			get { return decodePacketParser; }
		}

		/// <summary>
		/// Packets without a good decode are dropped. Good ones are counted once, with their time
		/// stamp converted from ticks to fractional milliseconds.
		/// </summary>
		private void OnDecodePacket([NotNull] DecodePacket packet)
		{
			if (!packet.Header.GoodDecode)
				return;

			ulong id = LogicalIDCalculator.PhysicalToLogical(packet);
			decodeTracker.TrackRead(id, packet.TimeStamp.Ticks / (double)TimeSpan.TicksPerMillisecond, 1);
		}

		/// <summary>
		/// Every repeat word is tracked under the same ID and packet time stamp, each with its own
		/// repeat count.
		/// </summary>
		private void OnDecodeRepeatPacket([NotNull] DecodeRepeatPacket repeatPacket)
		{
			ulong id = LogicalIDCalculator.PhysicalToLogical(repeatPacket.IDType, repeatPacket.ID);
			foreach (DecodeRepeatWord decodeRepeatWord in repeatPacket.RepeatWords)
			{
				decodeTracker.TrackRead(id, repeatPacket.TimeStamp.Ticks / (double)TimeSpan.TicksPerMillisecond, decodeRepeatWord.RepeatCount);
			}
		}

		/// <summary>
		/// 32 is the per-pulse sample count that GetSingleFrameCaptureLength reports as one frame.
		/// </summary>
		public override bool StartCapture(uint bitDepth, uint captureLength)
		{
			return captureStreamParser.Start((int)bitDepth, 32u, captureLength);
		}

		public override System.Collections.Generic.IList<uint> AvailableCaptureBitDepths
		{
			get { return AvailableBitDepths; }
		}

		/// <summary>
		/// Sample widths that fill the 16-bit stream words exactly and fit the 4-bit BitsPerSample
		/// field of the capture configuration.
		/// </summary>
		private static readonly System.Collections.Generic.IList<uint> AvailableBitDepths = new[] {1u, 2u, 4u, 8u};

		/// <summary>
		/// One frame is one pulse of the 32 samples StartCapture asks for.
		/// </summary>
		public override uint GetSingleFrameCaptureLength(uint bitDepth)
		{
			CheckBitDepth(bitDepth);
			return 32;
		}

		/// <summary>
		/// The capture size register is 16 bits wide.
		/// </summary>
		public override uint GetMaxCaptureLength(uint bitDepth)
		{
			CheckBitDepth(bitDepth);
			return ushort.MaxValue;
		}

		/// <summary>
		/// Any width outside 1, 2, 4 and 8, such as 3, throws ArgumentException naming the bitDepth
		/// parameter.
		/// </summary>
		private static void CheckBitDepth(uint bitDepth)
		{
			if (!AvailableBitDepths.Contains(bitDepth))
				throw new ArgumentException(String.Format("bitDepth {0} not supported by this device", bitDepth), "bitDepth");
		}

		public override IDecodeRepeatFilter DecodeFilter
		{
			get { return decodeTracker; }
		}


        #region ILaserV2Host Members

        /// <summary>
        /// Explicit interface member that exposes the base class's FX2 interface to laser code that
        /// uses ILaserV1Host.
        /// </summary>
        IDReaderFX2Interface ILaserV1Host.FX2Interface
        {
            get { return FX2Interface; }
        }

        public UserFlagsParameterHost UserFlagsParameterHost
        {
            get { return userFlagsParameterHost; }
        }

		CsrWriteRegDetectDuty ILaserV2Host.CsrWriteRegDetectDuty
		{
			get { return CsrWriteRegDetectDuty; }
		}

		CsrWriteRegPulsingFeatures ILaserV2Host.CsrWriteRegPulsingFeatures
		{
			get { return CsrWriteRegPulsingFeatures; }
		}

		CsrWriteRegDecodeDuty ILaserV2Host.CsrWriteRegDecodeDuty
		{
			get { return CsrWriteRegDecodeDuty; }
		}

		CsrWriteRegRestLength ILaserV2Host.CsrWriteRegRestLength
		{
			get { return CsrWriteRegRestLength; }
		}

		CsrWriteRegDetectLength ILaserV2Host.CsrWriteRegDetectLength
		{
			get { return CsrWriteRegDetectLength; }
		}

		CsrWriteRegDecodeLength ILaserV2Host.CsrWriteRegDecodeLength
		{
			get { return CsrWriteRegDecodeLength; }
		}

		CsrWriteRegBinTarget ILaserV2Host.CsrWriteRegBinTarget
		{
			get { return CsrWriteRegBinTarget; }
		}

		CsrWriteRegRepeatTarget ILaserV2Host.CsrWriteRegRepeatTarget
		{
			get { return CsrWriteRegRepeatTarget; }
		}

		CsrWriteRegDecodeLimit ILaserV2Host.CsrWriteRegDecodeLimit
		{
			get { return CsrWriteRegDecodeLimit; }
		}

		CsrWriteRegDecodeTimeout ILaserV2Host.CsrWriteRegDecodeTimeout
		{
			get { return CsrWriteRegDecodeTimeout; }
		}

		CsrWriteTimeoutLength ILaserV2Host.CsrWriteTimeoutLength
		{
			get { return CsrWriteTimeoutLength; }
		}

		#endregion

        /// <summary>
        /// After the base strobe recall, the laser's user-flags host reloads its stored flags and
        /// writes them to the device; StartLaser and DecodeEnable both rely on this.
        /// </summary>
        public override void RecallStrobes()
        {
            base.RecallStrobes();
            UserFlagsParameterHost userFlagsParameterHost = laser.userFlagsParameterHost;
            userFlagsParameterHost.Recall();
            userFlagsParameterHost.Set();
        }
	}
}
