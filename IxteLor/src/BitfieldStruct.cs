using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IxteLor
{
	/// <summary>
	/// Object to support bitfields stored in an unmanaged buffer (byte array, e.g.)
	/// </summary>
	public class BitfieldStruct : IDisposable, INotifyPropertyChanged
	{
		int bufferSize;
		int byteCount;	// number of bytes in serialized form of data
		unsafe byte *buffer;

		/// <summary>
		/// Points this BitfieldStruct at an unmanaged buffer
		/// </summary>
		public unsafe void Attach(byte *buf, int bufSize, int nBytes)
		{
			if (buf == null)
                throw new ArgumentNullException("buf");
			// Every field access reads or writes a whole 8-byte UInt64, so the buffer must hold at
			// least one such window.
			if (bufSize < 8)
                throw new ArgumentException("bufSize must be be >= 8", "bufSize");

			buffer = buf;
			bufferSize = bufSize;
			// nBytes bounds the start index checked in GetULong/SetULong. bufSize bounds where the
			// 8-byte window may sit.
			byteCount = nBytes;
		}

		/// <summary>
		/// If the BitsfieldStruct was used to "point" to an existing unmanaged buffer,
		/// then this method is used to detach it (invalidate the buffer)
		/// so that Dispose (below) doesn't try to free unmanged memory it didn't allocate.
		/// </summary>
		public unsafe void Detach()
		{
			buffer = null;
			bufferSize = 0;
			byteCount = 0;
		}

		/// <summary>
		/// Normal ctor to "overlay" a BitfieldStruct onto an existing byte buffer
		/// </summary>
		/// <param name="buf">Unmanaged buffer to point this object at</param>
		/// <param name="bufSize">size of the buffer (must be >= 8)</param>
		/// <param name="nBytes">number of bytes in the serialized format of the data</param>
		protected unsafe BitfieldStruct(byte *buf, int bufSize, int nBytes)
		{
			Attach(buf, bufSize, nBytes);
		}

		/// <summary>
		/// If the buffer is allocated by this object, the following ctor is used
		/// </summary>
        protected unsafe BitfieldStruct(int nBytes)
		{
			int sz = nBytes;
			byte *buf;

			// nBytes 3 allocates 8 bytes, but Length stays 3.
			if (sz < 8)
			{
				// we allocate at least 8 bytes so that we can
				// do our shift/and trick
				sz = 8;
			}
			// allocate
			buf = (byte*)Marshal.AllocHGlobal(sz).ToPointer();

			// clear
            int i;
			// AllocHGlobal does not zero memory, so fields would otherwise read leftover bytes.
			for (i = 0 ; i < sz ; i++)
				buf[i] = 0;
			Attach(buf, sz, nBytes);
		}
				
		/// <summary>
		/// Frees whatever buffer is still attached, so an overlaid buffer must be detached before
		/// collection or it is freed here too.
		/// </summary>
		~BitfieldStruct()
		{
			Dispose();
		}

		/// <summary>
		/// Frees the underlying buffer
		/// </summary>
		public unsafe void Dispose()
		{
			if (buffer != null)
			{
				Marshal.FreeHGlobal(new IntPtr(buffer));
				// Nulling the pointer makes a second Dispose, e.g. from the finalizer, do nothing.
				Detach();
			}
		}

        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

		#region BitOps

		/// <summary>
		/// Retrieve a ulong data item from an unmanaged buffer by right-shifting the data
		/// and AND'ing it with a length mask.  This effectively "projects" field onto a ulong
		/// 
		/// Allow for pointing 'below the buffer' as it were when the field would otherwise be 
		/// aligned to the end of the buffer but is smaller than a ulong.
		/// </summary>
		/// <param name="start">index in buffer at which the field starts</param>
		/// <param name="length">length in bits</param>
		/// <returns>the data</returns>
		public virtual unsafe UInt64 GetULong(int start, int length)
		{
			int index = start / Utils.BitsPerByte;

			if (index >= byteCount)
                throw new ArgumentException("start index is out of range");

			if (length > (sizeof(UInt64) * Utils.BitsPerByte))
                throw new ArgumentException("length is great than 64");

			// if the bit index falls into the last few bytes, 
			// we need to index back into the buffer so that
			// we don't read past the end of the buffer
			if (index + sizeof(UInt64) > bufferSize)
				index = bufferSize - sizeof(UInt64);
			UInt64 *pt = (UInt64*)(buffer + index);

			// at this point, index points to a byte boundary
			// so now use the remainder to finish off the
			// alignment
			int remainder = start - (index * Utils.BitsPerByte);

			UInt64 mask = 0;
			for (int i = 0; i < length; ++i)
				mask |= (((UInt64)1) << i);

			// The UInt64 is read in machine byte order. Length 0 gives mask 0 and returns 0.
			return ((*pt >> remainder) & mask);
		}

		/// <summary>
		/// Put a ulong data item to an unmanaged buffer by left-shifting the data
		/// and AND'ing it with a length mask.  This effectively "projects" data onto the field.
		/// 
		/// Allow for pointing 'below the buffer' as it were when the field would otherwise be 
		/// aligned to the end of the buffer but is smaller than a ulong.
		/// </summary>
		/// <param name="start">index in buffer at which the field starts</param>
		/// <param name="length">length in bits</param>
		/// <param name="value">the data to put.  if the data is too large for
		/// the size of the field, the data is truncated conceptually (only the 
		/// length bit are copied)</param>
		public virtual unsafe void SetULong(int start, int length, UInt64 value)
		{
			int index = start / Utils.BitsPerByte;

			if (index >= byteCount)
                throw new ArgumentException("start index is out of range");

			if (length > (sizeof(UInt64) * Utils.BitsPerByte))
                throw new ArgumentException("length is great than 64");

			// if the bit index falls into the last few bytes, 
			// we need to index back into the buffer so that
			// we don't read past the end of the buffer

			if (index + sizeof(UInt64) > bufferSize)
				index = bufferSize - sizeof(UInt64);
			UInt64 *pt = (UInt64*)(buffer + index);

			// at this point, index points to a byte boundary
			// so now use the remainder to finish off the
			// alignment
			int remainder = start - (index * Utils.BitsPerByte);

			UInt64 mask = 0;
			for (int i = 0; i < length; ++i)
				mask |= (((UInt64)1) << (remainder + i));

			*pt = (*pt & ~mask) | ((value << remainder) & mask);
		}
		#endregion // BitOps

		/// <summary>
		/// Copy the contents of buf into this object's buffer
		/// </summary>
		/// <param name="buf"></param>
		/// <param name="len"></param>

		public unsafe void CopyInto(byte *buf, int len)
		{
			// A longer source is cut to bufferSize. A shorter one leaves the remaining bytes as
			// they were.
			int lim = Math.Min(len, this.bufferSize);
			for (int i = 0; i < lim; i++)
				this.buffer[i] = buf[i];
		}
		#region props

		/// <summary>
		/// The raw unmanaged buffer pointed to by this BitfieldStruct
		/// </summary>
		[Browsable(false)]
		public unsafe byte *Buffer
		{
			// Valid only until Dispose frees the buffer, or, for an overlay, while the owner keeps
			// it alive.
			get { return (this.buffer); }
		}

		/// <summary>
		/// The number of bytes in the serialized form of the data
		/// </summary>
		public Int32 Length
		{
			// This is byteCount, not the allocated size, which may be larger.
			get { return (this.byteCount); }
		}
		#endregion // props

        /// <summary>
        /// For INotifyPropertyChanged
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    }
}
