/*
 * Stores UserFlags as a UserFlags.ByteCount-byte parameter block at a given offset; Set is
 * overridden empty.
 */
using IxteLor.Checksum;

namespace IxteLor.IDReader
{
	class UserFlagsParameterHost : ParameterHost<UserFlags>
	{
		public UserFlagsParameterHost(IDReaderFX2Interface controlInterface,uint offset)
			: base(controlInterface, offset, UserFlags.ByteCount)
		{
		}

		public override void Set()
		{
		}
	}
}
