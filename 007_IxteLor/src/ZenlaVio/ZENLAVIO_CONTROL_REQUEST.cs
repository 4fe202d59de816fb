namespace IxteLor.ZenlaVio
{
	/// <summary>
	/// Field order here defines the four-byte control request layout sent to the reader.
	/// </summary>
	public class ZENLAVIO_CONTROL_REQUEST : BitfieldStruct
	{
		/// <summary>
		/// Four bytes total: bRequest (1) + bReserved (1) + wOffset (2); changing a field's size
		/// requires changing this length.
		/// </summary>
		public ZENLAVIO_CONTROL_REQUEST()
			: base(4)
		{
		}

		public byte bRequest
		{
            [Bitfield]
			get { return _bRequest; }
            [Bitfield]
			set { _bRequest = value; }
		}

		public byte bReserved
		{
            [Bitfield]
			get { return _bReserved; }
            [Bitfield]
			set { _bReserved = value; }
		}

		public ushort wOffset
		{
            [Bitfield]
			get { return _wOffset; }
            [Bitfield]
			set { _wOffset = value; }
		}

		private byte _bRequest;
		private byte _bReserved;
		private ushort _wOffset;
	}
}
