/*
 * Extends the version-1 laser host with CSR write registers for pulsing duties, lengths, targets,
 * limits and timeouts. It also adds a device features read register and a check of the laser
 * parameters against upper power limits.
 */
using IxteLor.USB;

namespace IxteLor.IDReader
{
    /// <summary>
    /// As a subinterface, any V2 host also works wherever an ILaserV1Host is expected.
    /// </summary>
    internal interface ILaserV2Host : ILaserV1Host
    {
        CsrWriteRegDetectDuty CsrWriteRegDetectDuty { get; }

        CsrWriteRegPulsingFeatures CsrWriteRegPulsingFeatures { get; }

        CsrWriteRegDecodeDuty CsrWriteRegDecodeDuty { get; }

        CsrWriteRegRestLength CsrWriteRegRestLength { get; }

        CsrWriteRegDetectLength CsrWriteRegDetectLength { get; }

        CsrWriteRegDecodeLength CsrWriteRegDecodeLength { get; }

        CsrWriteRegBinTarget CsrWriteRegBinTarget { get; }

        CsrWriteRegRepeatTarget CsrWriteRegRepeatTarget { get; }

        CsrWriteRegDecodeLimit CsrWriteRegDecodeLimit { get; }

        CsrWriteRegDecodeTimeout CsrWriteRegDecodeTimeout { get; }

        CsrWriteTimeoutLength CsrWriteTimeoutLength { get; }

        DeviceFeaturesReadRegister DeviceFeaturesReadRegister { get; }

        bool LaserParamsWithinUpperPowerLimits();
    }
}
