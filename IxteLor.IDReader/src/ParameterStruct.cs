using System;
using IxteLor.USB;

namespace IxteLor.IDReader
{
	/// <summary>
	/// Implements IParameters, which gives external classes a limited view of this.
	/// </summary>
	internal abstract class ParameterStruct : BitfieldStruct, IParameters
	{
		#region Construction

		internal ParameterStruct (int byteCount) : base(byteCount)
		{}
		#endregion

		#region IParameters Members

		/// <summary>
		/// This zeroes Length bytes from Buffer; a length of 0 writes nothing.
		/// </summary>
		unsafe void IParameters.Clear()
		{
			byte* buff = Buffer;
			int lgth = Length;
			for (int i = 0; i < lgth; i++)
				buff[i] = 0;
		}

		/// <summary>
		/// This exposes raw memory, so writes bypass the bitfield properties.
		/// </summary>
		unsafe byte* IParameters.Buffer
		{
			get { return Buffer; }
		}


		int IParameters.Length
		{
			get { return Length; }
		}

		#endregion
	}
}
