/*
 * Unpacks 16-bit capture words into fixed-width samples and groups them into pulses of a set
 * sample count. Receive splits each word and appends the samples to curPulse. When sampleIdx
 * reaches samplesPerPulse, the pulse moves into the shared PulseList and a new one starts.
 */
using System.Collections.Generic;
using IxteLor.RFID.Capture;
using System;
using IxteLor.DataSource;

namespace IxteLor.IDReader.IDReaderV3
{
	internal class CaptureReceiver
	{
		private readonly PulseList pulses = new PulseList();
		private CaptureReceiver.Pulse curPulse = new CaptureReceiver.Pulse();
		private uint sampleIdx = 0;
		private readonly uint samplesPerPulse;
		private readonly int bitsPerSample;
		private readonly uint mask;

		internal CaptureReceiver(uint samplesPerPulse, int bitsPerSample)
		{
			this.samplesPerPulse = samplesPerPulse;
			this.bitsPerSample = bitsPerSample;
			// For bitsPerSample 4, the mask is 15, so each sample keeps the four lowest bits.
			this.mask = (uint) Math.Pow(2, bitsPerSample) - 1;
		}

		internal void Receive(ushort datum)
		{
			for (int bits = 0; bits < 16;)
			{
				// Samples come from the lowest bits first: with 4 bits, 0x1234 yields 4, 3, 2, 1.
				uint s = datum & this.mask;
				datum >>= this.bitsPerSample; bits += this.bitsPerSample;;
				this.sampleIdx++;
				this.curPulse.Add((int) s);
				// A partly filled pulse stays in curPulse and carries over into the next Receive
				// call.
				if (this.sampleIdx == this.samplesPerPulse)
				{
					this.sampleIdx = 0;
					this.Pulses.Add(this.curPulse);
					this.curPulse = new CaptureReceiver.Pulse();
				}
			}
		}

		internal PulseList Pulses
		{
			get
			{
				return pulses;
			}
		}

		internal class PulseList : List<IPulse>, IPulseList
		{
		}

		internal class Pulse : List<int>, IPulse
		{
			public void Dispose()
			{
				throw new System.NotSupportedException();
			}

			/// <summary>
			/// Returns the stored integer code widened to double; Code returns the same value as an
			/// int.
			/// </summary>
			public double this[int index]
			{
				get
				{
					return base[index];
				}
			}

			public int Code(int index)
			{
				return base[index];
			}

			public int Length
			{
				get
				{
					throw new System.NotSupportedException();
				}
			}

			public LinearConversion Converter
			{
				get
				{
					throw new System.NotSupportedException();
				}
			}

			public byte BitDepth
			{
				get
				{
					throw new System.NotSupportedException();
				}
			}

			public ITimeSource TimeSource
			{
				get
				{
					throw new System.NotSupportedException();
				}
			}
		}

	}
}
