/*
 * Maps the decode handler's minimum repeat delay onto the V3 device's stream-control register,
 * choosing one of four repeat-frequency levels and writing the register whenever the delay is set,
 * including once during construction.
 */
using System;
using IxteLor.Contracts;

namespace IxteLor.IDReader.IDReaderV3 {
    internal class DecodeHandlerV3 : DecodeHandlerBase {
        private readonly CsrWriteRegStreamCtrl streamCtrlReg;

        /// <summary>
        /// Thresholds are checked from largest to smallest, and the first one the delay reaches
        /// picks the level.
        /// </summary>
        private static readonly TimeSpan MS_209_7 = TimeSpan.FromMilliseconds(209.7);
        private static readonly TimeSpan MS_52_4 = TimeSpan.FromMilliseconds(52.4);
        private static readonly TimeSpan MS_13_1 = TimeSpan.FromMilliseconds(13.1);

        internal DecodeHandlerV3([NotNull] IDReaderDeviceV3 device)
            : base(device.OnRead) {
            streamCtrlReg = device.CsrWriteRegStreamCtrl;

            // Ensure we initialize streamCtrlReg:RepeatFreq since MinimumRepeatDelay defaults to 0 (thus, off).
            SetMinimumRepeatDelay(MinimumRepeatDelay);
        }

        public override TimeSpan MinimumRepeatDelay {
            get {
                return base.MinimumRepeatDelay;
            }
            set {
                // The base value is stored first, so the getter already returns the new delay when
                // the register is written.
                base.MinimumRepeatDelay = value;
                SetMinimumRepeatDelay(value);
            }
        }

        private void SetMinimumRepeatDelay(TimeSpan delay) {
            // For example, 100 ms is below 209.7 but at least 52.4, so it selects Medium, and 5 ms
            // falls through to Off.
            if (delay >= MS_209_7) {
                streamCtrlReg.RepeatFrequency = RepeatIDPacketFrequency.High;
            } else if (delay >= MS_52_4) {
                streamCtrlReg.RepeatFrequency = RepeatIDPacketFrequency.Medium;
            } else if (delay >= MS_13_1) {
                streamCtrlReg.RepeatFrequency = RepeatIDPacketFrequency.Low;
            } else {
                streamCtrlReg.RepeatFrequency = RepeatIDPacketFrequency.Off;
            }
            // Written on every call, even when the level is unchanged.
            streamCtrlReg.Write();
        }
    }
}
