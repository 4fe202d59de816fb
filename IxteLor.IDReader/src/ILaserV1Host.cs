/*
 * Gives a version-1 laser its FX2 interface and its user-flags parameter host.
 */
using IxteLor.USB;

namespace IxteLor.IDReader
{
    internal interface ILaserV1Host
    {
        IDReaderFX2Interface FX2Interface { get; }
        UserFlagsParameterHost UserFlagsParameterHost { get; }
    }
}
