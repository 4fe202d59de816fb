/*
 * Exposes a first-generation laser through ILaser. It takes the FX2 interface and the user-flags
 * host from the device host, and builds a laser parameter host at the laser offset that shares
 * those flags. It also builds stats that read over the same interface.
 */
using IxteLor.Contracts;

namespace IxteLor.IDReader
{
  internal class LaserV1 : ILaser
  {
    private readonly IDReaderFX2Interface devInterface;
    private readonly LaserParameterHost laserParameterHost;
    /// <summary>
    /// Internal so that LaserV2 can hand the same flags to its pulsing host.
    /// </summary>
    internal readonly UserFlagsParameterHost userFlagsParameterHost;
    private LaserStatsV1 stats;

    internal LaserV1(ILaserV1Host laserV1Host)
    {
      userFlagsParameterHost = laserV1Host.UserFlagsParameterHost;
      devInterface = laserV1Host.FX2Interface;
      laserParameterHost = new LaserParameterHost(devInterface, userFlagsParameterHost, IDReaderDeviceV1.LASER_PARAM_USER_OFFSET);
      stats = new LaserStatsV1(devInterface);
    }

    public LaserParameterHost SettingsInterface
    {
      get { return laserParameterHost; }
    }

    public virtual PulsingParameterHost PulsingSettingsInterface
    {
      // There is no pulsing here, so callers get null.
      get { return null; }
    }

    public ILaserStats Stats
    {
      get { return stats; }
    }
  }
}
