/*
 * Two decode-header layouts: the legacy one always reports a good decode, while the coded one
 * reports its CRC bit.
 */
namespace IxteLor.IDReader.IDReaderV3
{
	class LegacyPChipDecodeHeader : DecodeHeaderBase
	{
        [Bitfield(0, 4)]
        public LegacyDecodeStatus Status
        {
            get;
            set;
        }
		public override bool GoodDecode
		{
			get { return true; }
		}
	}

	class CodedPChipDecodeHeader : DecodeHeaderBase
	{
		/// <summary>
		/// GoodDecode depends only on GoodCRC4; BlockedID has no effect on it.
		/// </summary>
		[Bitfield(0, 1)]
		public bool GoodCRC4
		{
			get;
			set;
		}

		[Bitfield(1, 1)]
		public bool BlockedID
		{
			get;
			set;
		}
		public override bool GoodDecode
		{
			get { return GoodCRC4; }
		}
	}
}
