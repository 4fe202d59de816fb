/*
 * Writes laser pulsing parameters to the device's CSR write registers, and keeps a shared
 * user-flags host in step so that parameters are never written or recalled while its
 * PulsingParamsNotSet flag is set. Set and Recall first re-read that flag from the device. Store
 * saves the parameters and only then clears the flag. SetFeatures packs the feature switches into
 * one register, and enables upper power levels only on devices that report a new enough version.
 */
using System;

namespace IxteLor.IDReader
{
    /// <summary>
    ///     Host for laser pulsing controls.
    /// </summary>
    internal class PulsingParameterHost : ParameterHost<PulsingParameters>
    {
        /// <summary>
        ///     The user flags parameter host.
        /// </summary>
        private readonly UserFlagsParameterHost userFlagsInterface;

        /// <summary>
        ///     The device.
        /// </summary>
        private readonly ILaserV2Host device;

        internal PulsingParameterHost(ILaserV2Host device, IDReaderFX2Interface controlInterface,
            UserFlagsParameterHost userFlagsInterface,
            uint offset)
            : base(controlInterface, offset, PulsingParameters.ByteCount)
        {
            // Initialize with device configuration.

            this.device = device;

            this.userFlagsInterface = userFlagsInterface;
        }

        public override void Set()
        {
            this.SetPulsingParameters(this.Settings);
        }

        private void SetPulsingParameters(PulsingParameters parameters)
        {
            // Test assumptions
            if (parameters == null) {
                throw new ArgumentNullException("parameters");
            }

            // The flag is re-read from the device first so a stale cached value cannot decide
            // whether the writes happen.
            this.userFlagsInterface.Recall();

            // While the flag is set, nothing is written, and that includes the features register.
            if (this.userFlagsInterface.Settings.PulsingParamsNotSet) {
                return;
            }

            this.device.CsrWriteRegDetectDuty.Write(parameters.DetectDutyCycle);
            this.device.CsrWriteRegDecodeDuty.Write(parameters.DecodeDutyCycle);
            this.device.CsrWriteRegRestLength.Write(parameters.RestCycleLength);
            this.device.CsrWriteRegDetectLength.Write(parameters.DetectCycleLength);
            this.device.CsrWriteRegDecodeLength.Write(parameters.DecodeCycleLength);
            this.device.CsrWriteTimeoutLength.Write(parameters.TimeoutCycleLength);
            this.device.CsrWriteRegBinTarget.Write(parameters.BinTargetParameter);
            this.device.CsrWriteRegRepeatTarget.Write(parameters.RepeatTargetParameter);
            this.device.CsrWriteRegDecodeTimeout.Write(parameters.DecodeTimeout);
            this.device.CsrWriteRegDecodeLimit.Write(parameters.DecodeLimit);

            // Features go last and read from Settings rather than from the parameters argument;
            // through Set these are the same object.
            this.SetFeatures();
        }

        public void SetFeatures()
        {
            var csrWriteRegPulsingFeatures = this.device.CsrWriteRegPulsingFeatures;
            csrWriteRegPulsingFeatures.PulsingFeatures = this.Settings.Features;
            csrWriteRegPulsingFeatures.DecodeLimitEnable = this.Settings.DecodeLimitEnable;
            csrWriteRegPulsingFeatures.DecodeTimeoutEnable = this.Settings.DecodeTimeoutEnable;

            var deviceVersion = this.device.DeviceFeaturesReadRegister;
            deviceVersion.Read();
            // Upper power levels need device version 3.3 or later. On older devices the flag is
            // always cleared. On newer devices it is set when the laser settings are within the
            // upper limits, and cleared otherwise.
            if ((deviceVersion.MajorVersion == 3 && deviceVersion.MinorVersion >= 3)
                || (deviceVersion.MajorVersion > 3)) {
                // Any major version above 3 qualifies regardless of minor version; for example,
                // 4.0 passes while 3.2 falls to the else branch.
                csrWriteRegPulsingFeatures.UpperPowerLevelsEnable = this.device.LaserParamsWithinUpperPowerLimits();
            }
            else {
                csrWriteRegPulsingFeatures.UpperPowerLevelsEnable = false;
            }

            // All fields are assigned before this single Write, so the register is sent once, as a
            // whole.
            csrWriteRegPulsingFeatures.Write();
        }

        public override bool Recall()
        {
            this.userFlagsInterface.Recall();
            if (this.userFlagsInterface.Settings.PulsingParamsNotSet) {
                ((IParameters)this.Settings).Clear();
                // Settings are cleared before returning false, so callers never see values left
                // over from an earlier recall.
                return false;
            }

            return base.Recall();
        }

        public override void Store()
        {
            // The parameters are stored before the flag is cleared; if base.Store throws, the flag
            // stays set.
            base.Store();

            // The flags are recalled before being changed so the other flags are stored back
            // unchanged.
            this.userFlagsInterface.Recall();
            this.userFlagsInterface.Settings.PulsingParamsNotSet = false;
            this.userFlagsInterface.Store();
        }
    }
}
