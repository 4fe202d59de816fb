/*
 * A laser exposes its statistics and its laser and pulsing parameter hosts.
 */
namespace IxteLor.IDReader
{
    internal interface ILaser
    {
        ILaserStats Stats{get;}
        LaserParameterHost SettingsInterface { get; }
        PulsingParameterHost PulsingSettingsInterface { get; }
    }
}
