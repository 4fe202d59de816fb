/*
 * Adds pulsing to LaserV1 with a pulsing parameter host at the device's pulsing offset, sharing
 * the base laser's FX2 interface and user flags.
 */
using IxteLor.Contracts;

namespace IxteLor.IDReader
{
  internal class LaserV2 : LaserV1
  {
    private readonly PulsingParameterHost pulsingParameterHost;

    internal LaserV2([NotNull] ILaserV2Host device)
      : base(device)
    {
      pulsingParameterHost = new PulsingParameterHost(device, device.FX2Interface, userFlagsParameterHost,
        IDReaderDeviceV1.PULSING_PARAM_USER_OFFSET);
    }

    public override PulsingParameterHost PulsingSettingsInterface
    {
      get { return pulsingParameterHost; }
    }
  }
}
