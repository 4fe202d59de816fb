namespace IxteLor.IDReader.IDReaderV3
{
	/// <summary>
	/// Write to 1 will unlock the device.
	/// </summary>
	internal class CsrWriteRegDevUnlock : FpgaWriteRegister
	{
		/// <summary>
		/// The class adds no fields beyond the inherited 32-bit Value.
		/// </summary>
		public CsrWriteRegDevUnlock(byte index) : base(index)
		{
		}
	}
}
