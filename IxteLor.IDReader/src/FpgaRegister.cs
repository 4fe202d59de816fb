/*
 * Models FPGA registers as 4-byte bitfield structs whose entire 32-bit contents are exposed
 * through Value. A write register sends itself to the device through the IOP_WRITE_REG operation
 * that the owning device assigns to it. It then records when that access happened.
 */
using System;
using IxteLor.USB;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;

namespace IxteLor.IDReader
{
	internal abstract class FpgaRegisterBase : BitfieldStruct
	{
		readonly byte index;
		DateTime lastAccessTime = DateTime.MinValue;

		#region Construction

		/// <summary>
		/// The 4-byte buffer holds exactly the one 32-bit Value field declared at bit offset 0.
		/// </summary>
		internal FpgaRegisterBase(byte index) : base(4)
		{
			this.index = index;
		}
		#endregion
		#region Properties
		public string Name
		{
			get
			{
				return GetType().Name;
			}
		}
		public byte Index
		{
			get
			{
				return index;
			}
		}
		#endregion
		public DateTime LastAccessTime
		{
			get { return lastAccessTime; }
			protected set { lastAccessTime = value; }
		}
		
		[Bitfield(0, 32)]
		public uint Value { get; set; }
	}
	/// <summary>
	/// Register you can write.
	/// </summary>
	internal abstract class FpgaWriteRegister : FpgaRegisterBase
	{
		#region Internals
		internal IOP_WRITE_REG iopWriteReg;
		#endregion

		#region Construction

		internal FpgaWriteRegister(byte index) : base(index)
		{
		}

		#endregion
		#region Public methods

		public virtual void Write()
		{
			// This field stays null until the device's InitWriteRegister assigns it, so a register
			// that was never initialised fails here with its type name in the message.
			if (iopWriteReg == null)
			{
				throw new FpgaRegisterInitializationException(string.Format("Register {0} has no device target initialized", Name));
			}
			iopWriteReg.Execute(this);
			// The time is recorded only after Execute returns without throwing.
			LastAccessTime = DateTime.Now;
		}
		public virtual void Write(uint value)
		{
			Value = value;
			Write();
		}
		#endregion
	}
}
