using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Common.Logging;

namespace IxteLor.RFID
{
	/// <summary>
	/// Encapsulates methods and properties for an RFID Gen-2 StrobeMask
	/// </summary>
	[Serializable]
	public class StrobeMask : INotifyPropertyChanged
	{
		#region Private data
		/// <summary>
		/// This struct reflects the unmanaged counterpart
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct NativeStrobeMask
		{
			/// <summary>
			/// The number of bytes in this structure when it is serialized (number of fields * sizeof(uint))
			/// </summary>
			public const Int32 ByteCount = 3 * sizeof(UInt32);

			/// <summary>
			/// The RFID strobe pattern
			/// </summary>
			public UInt32 select;

			/// <summary>
			/// The RFID strobe sense
			/// </summary>
			public UInt32 sense;

			/// <summary>
			/// Clock divide factor
			/// </summary>
			public UInt32 norm;
		};

		/// <summary>
		/// Field order and Sequential layout match the unmanaged struct, and ByteCount assumes
		/// exactly these three UInt32 fields (3 * 4 = 12 bytes).
		/// </summary>
		private NativeStrobeMask nativeData = new NativeStrobeMask();
		#endregion

		#region Ctors
		/// <summary>
		/// Default ctor
		/// </summary>
		public StrobeMask()
		{

		}

		/// <summary>
		/// Convenience ctor to construct an object from its 3 data items
		/// </summary>
		/// <param name="sel">Strobe pattern</param>
		/// <param name="sense">Strobe polarity</param>
		/// <param name="norm">Divide code</param>
		public StrobeMask(UInt32 sel, UInt32 sense, UInt32 norm)
		{
			this.Select = sel;
			this.Sense = sense;
			this.Norm = norm;
		}

		/// <summary>
		/// Convenience ctor to initialize this object from a NativeStrobeMask
		/// </summary>
		/// <param name="nativeStrobeMask"></param>
		public StrobeMask(NativeStrobeMask nativeStrobeMask)
		{
			// The struct is copied by value, so later changes to the argument do not reach this
			// object. No PropertyChanged is raised here.
			this.nativeData = nativeStrobeMask;
		}
		#endregion

		#region RFID data properties
		/// <summary>
		/// The RFID strobe pattern
		/// </summary>
		public UInt32 Select
		{
			get
			{
				return NativeData.select;
			}
			set
			{
				nativeData.select = value;
                // NumStrobes is derived from Select, so bindings on it must be told whenever
                // Select changes.
                this.NotifyPropertyChanged("Select");
                this.NotifyPropertyChanged("NumStrobes");
			}
		}

		/// <summary>
		/// The RFID strobe sense
		/// </summary>
		public UInt32 Sense
		{
			get
			{
				return NativeData.sense;
			}
			set
			{
				nativeData.sense = value;
                this.NotifyPropertyChanged("Sense");
			}
		}

		/// <summary>
		/// Clock divide factor
		/// </summary>
		public UInt32 Norm
		{
			get
			{
				return NativeData.norm;
			}
			set
			{
				nativeData.norm = value;
                this.NotifyPropertyChanged("Norm");
			}
		}

        /// <summary>
        /// A convenient computed property that returns the number of "Strobes" in the mask.
        /// *_and don't_* forget to call NotifyPropertyChanged when the mask data changes.
        /// </summary>
        public UInt32 NumStrobes
        {
            get
            {
                UInt32 b = 1;
                UInt32 n = 0;
                UInt32 v = this.Select;
                // Counts the 1 bits of Select, so Select 0x0000000F gives 4 strobes. Sense plays
                // no part.
                for (UInt32 i = 0; i < (sizeof(UInt32) * Utils.BitsPerByte); i++)
                {
                    if ((v & b) != 0)
                        n++;
                    b <<= 1;
                }
                return n;
            }
         }
		#endregion // data

		/// <summary>
		/// Returns a copy of the struct, so changing the returned value does not change this mask.
		/// </summary>
		public NativeStrobeMask NativeData { get { return nativeData; } }

		#region IO
		/// <summary>
		/// Write this object to a text channel
		/// </summary>
		/// <param name="txw"></param>
		public void Write(TextWriter txw)
		{
			// "x8": eight lowercase hex digits, zero padded, so 0x1F is written as "0000001f".
			string fmt = ("x" + (sizeof(UInt32) * 2));
			txw.WriteLine(Select.ToString(fmt));
			txw.WriteLine(Sense.ToString(fmt));
			txw.WriteLine(Norm.ToString(fmt));
		}

		/// <summary>
		/// Construct an object from a text channel
		/// </summary>
		/// <param name="txr"></param>
		public void Read(TextReader txr)
		{
			// Expects three lines in the order Write uses: Select, Sense, Norm. A missing line or
			// non-hex text makes UInt32.Parse throw, leaving the earlier fields already set.
			Select = UInt32.Parse(txr.ReadLine(), System.Globalization.NumberStyles.HexNumber);
			Sense = UInt32.Parse(txr.ReadLine(), System.Globalization.NumberStyles.HexNumber);
			Norm = UInt32.Parse(txr.ReadLine(), System.Globalization.NumberStyles.HexNumber);
		}
		#endregion // IO

		#region ToString
		/// <summary>
		/// String representation of this StrobeMask.  32 characters of
		/// x (don't care), 0, or 1
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			char[] buf = new char[32];
			UInt32 select = Select;
			UInt32 sense = Sense;
			UInt32 i;
			// buf[0] holds bit 31, so the most significant bit is leftmost. Select 0x80000000 with
			// Sense 0x80000000 gives "1" followed by 31 'x'.
			UInt32 mask = (1U << 31);
			for (i = 0; i < 32; ++i)
			{
				// if true, it matters.
				if ((select & mask) != 0)
				{
					// if a 1
					if ((sense & mask) != 0)
						buf[i] = '1';
					else
						buf[i] = '0';
				}
				else
				{
					buf[i] = 'x';
				}
				mask >>= 1;
			}
			return (new string(buf));
		}
		#endregion // ToString

		#region INotifyPropertyChanged
		/// <summary>
		/// For INotifyPropertyChanged derived objects
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// for INotifyPropChanged derived objects
		/// </summary>
		/// <param name="info"></param>
		private void NotifyPropertyChanged(String info)
		{
			// Copied to a local so an unsubscribe between the null test and the call cannot leave
			// a null handler.
			PropertyChangedEventHandler h = PropertyChanged;
			if (null != h)
				h(this, new PropertyChangedEventArgs(info));
		}
		#endregion // INotifyPropertyChanged

		#region Copy

		/// <summary>
		/// Duplicate this StrobeMask and return it as a new one
		/// </summary>
		/// <returns></returns>
		public StrobeMask Copy()
		{
			StrobeMask sm = new StrobeMask();
			sm.Norm = this.Norm;
			sm.Select = this.Select;
			sm.Sense = this.Sense;
			return sm;
		}

		/// <summary>
		/// Copy the content of param mask into this StrobeMask
		/// </summary>
		/// <param name="mask">source StrobeMask</param>
		public void CopyInto(StrobeMask mask)
		{
			this.Norm = mask.Norm;
			this.Select = mask.Select;
			this.Sense = mask.Sense;

			this.NotifyPropertyChanged("Sense");
			this.NotifyPropertyChanged("Select");
            this.NotifyPropertyChanged("NumStrobes");
            this.NotifyPropertyChanged("Norm");
        }
		#endregion // Copy

		#region Convolve
		/// <summary>
		/// Convolve this StrobeMask with `pulse' and return the number
		/// of matches in the return value.
		/// </summary>
		/// <param name="pulse">Comparison 'target'</param>
		/// <returns>0-32 matches</returns>
		public UInt32 Convolve(UInt32 pulse)
		{
			UInt32 matches = 0;
			UInt32 s = Select;
			UInt32 e = Sense;
			int i;

			/* Select
			 * 1  - bit matters
			 * 0  - bit does not matter
			 * */

			/* Sense
			 * 1 - We are looking for a 1 bit in `pulse'
			 * 0 - We are looking for a 0 bit in `pulse'
			 */
			for (i = 0; i < 32; i++)
			{
				// Walks from bit 0 up. Only selected bits can count, so the result never exceeds
				// NumStrobes. Select 0x3, Sense 0x1, pulse 0x1 gives 2, because bit 0 matches 1
				// and bit 1 matches 0.
				if ((s & 1) == 1)
				{
					if (((e & 1) == (pulse & 1)))
						++matches;
				}
				pulse >>= 1;
				s >>= 1;
				e >>= 1;
			}
			return matches;
		}
		#endregion // Convolve

        public static bool IsEmpty(StrobeMask mask)
        {
            // Empty means Select and Sense are both all ones (0xFFFFFFFF), not zero.
            return (mask.Select == uint.MaxValue && mask.Sense == uint.MaxValue);
        }

    }
}
