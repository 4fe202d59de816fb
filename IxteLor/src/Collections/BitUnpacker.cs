using System;
using System.Linq;

namespace IxteLor.Collections
{
    public delegate void WordUnpackedHandler(ulong unpackedWord);

    /// <summary>
    /// Unpacks a tight bitwise stream into a wider stream, designed to bridge the output streaming format of an EKG machine into the input intermediate units of an MFilter 
    /// hardware unit connected via DAC (inputWidth == sizeof(DAC)).  HOWEVER, this class is also useful for mapping ADC output to successive transformation hardware where the
    /// intermediate transformation size is greater than the size of the acquired data.
    /// </summary>
    public class BitUnpacker
    {
        /// <summary>
        /// Holds output bits gathered so far that did not yet fill an OutputWidth word; index
        /// counts how many.
        /// </summary>
        private ulong trailingBits;
        private uint index;
        private WordUnpackedHandler handler;

        /// <summary>
        /// Defaults unpack 16-bit input words into 14-bit output words.
        /// </summary>
        private uint outputWidth = 14;
        private uint inputWidth = 16;

        /// <summary>
        /// Entry n-1 keeps the low n bits, for n from 1 to 32.
        /// </summary>
        private static readonly uint[] UnpackBitMasks = new uint[] {
            1U,
            3U,
            7U,
            0xFU,
            0x1FU,
            0x3FU,
            0x7FU,
            0xFFU,
            0x1FFU,
            0x3FFU,
            0x7FFU,
            0xFFFU,
            0x1FFFU,
            0x3FFFU,
            0x7FFFU,
            0xFFFFU,
            0x1FFFFU,
            0x3FFFFU,
            0x7FFFFU,
            0xFFFFFU,
            0x1FFFFFU,
            0x3FFFFFU,
            0x7FFFFFU,
            0xFFFFFFU,
            0x1FFFFFFU,
            0x3FFFFFFU,
            0x7FFFFFFU,
            0xFFFFFFFU,
            0x1FFFFFFFU,
            0x3FFFFFFFU,
            0x7FFFFFFF,
            0xFFFFFFFF
           };

        public uint OutputWidth
        {
            get { return outputWidth; }
            set
            {
                // Above 32 the mask lookup in Unpack has no matching entry when index is 0, even
                // though this check allows up to 64.
                if (value > 64) throw new ArgumentException("OutputWidth must be <= 64");
                outputWidth = value;
            }
        }

        public uint InputWidth
        {
            get { return inputWidth; }
            set
            {
                // The input is a uint, so no more than 32 bits can arrive per call.
                if (value > 32) throw new ArgumentException("InputWidth must be <= 32");
                inputWidth = value;
            }
        }

        public WordUnpackedHandler Handler
        {
            get { return handler; }
            set { handler = value; }
        }

        /// <summary>
        /// Call between streams so leftover bits from one stream do not start the next.
        /// </summary>
        public void Reset()
        {
            trailingBits = 0;
            index = 0;
        }

        /// <summary>
        /// Unpacks streamed data of size <see cref="InputWidth"/> which allows extra space for de-quantization, and uses the callback specified in Handler to continue
        /// processing of individual words in the stream.
        /// </summary>
        /// <remarks>
        /// Using a queue, the size FPGA must be able to process the passed in information via the ulong callback.  For down-stream consumers working at or below the
        /// rate of the data source, use an unbounded queue.  When consumers would work at a lessor rate, use a bounded (<see cref="LockFreeRingBufferQueue{T}">ring buffer</see>), 
        /// blocking <see cref="IQueue{T}"/> with queue size calculated appropriately to avoid dropped data.
        /// </remarks>
        /// <param name="packedWord"></param>
        public void Unpack(uint packedWord)
        {
            // Each call adds InputWidth new bits, emits one output word per OutputWidth bits
            // collected, and carries the remainder forward.
            ulong output = 0;
            uint currentInputWidth = InputWidth;
            uint currentOutputWidth = OutputWidth;

            #region outputPacking
            // When index is 0, trailingBits is not used even if it is set.
            if (index > 0)
                output = trailingBits;

            // Example with 16 in, 14 out: the first call emits 14 bits and keeps 2; the next call
            // combines 2 old and 12 new bits.
            if (currentInputWidth + index >= currentOutputWidth)  // iteration found a grabbable target for appending or bit-width window, ideal scenario
            {
                // shift in next right-most source bits into output
                // take left-most trailing bits (in train) from previous word and shift them to the msb side of output word
                // take middle-most bits and pass to output 
                // trailing bits are now the MSBs of the acquired input word which to take into the next MSB part of output

                //have enough to ship it out! However, we may have more than enough, so be stateful about it and then cut off the trailing bits if there are any
                uint bitsLeft = currentInputWidth;

                while (true)
                {
                    // Fills the gap above the carried bits; on later loop passes index is 0, so a
                    // full word is taken.
                    uint bitsToTakeNow = currentOutputWidth - index;

                    // New bits go above the carried bits, which stay in the low positions.
                    output |= ((ulong)(packedWord & UnpackBitMasks[bitsToTakeNow - 1])) << (int)index;

                    // Without a handler the word is assembled and then dropped.
                    if (null != handler)
                        // Make call back to enqueer
                        handler(output);

                    // shift retrieved bits out
                    packedWord >>= (int)bitsToTakeNow;

                    // update tracking state
                    bitsLeft -= bitsToTakeNow;

                    // did we take just enough, or more than enough bits?
                    if (bitsLeft < currentOutputWidth)
                        break; // just enough, or we didn't have enough to move out.

                    // if we're still here, we had enough remaining bits to fit another full word, just loop back and ship it out after clearing the output
                    index = 0;
                    output = 0; // clear out for new data
                }

                // The leftover bits are less than OutputWidth here, so the modulo keeps the same
                // value.
                index =  bitsLeft % currentOutputWidth;  // Only remaining bits will not be bridged to next sample.  trailingBits should have remainder of packedWord
            }
            else
            {
                // Not enough for a word yet: stack the new input above the bits already held.
                trailingBits = output | ((ulong)packedWord << (int)index); // keep the bits gathered so far
                index += currentInputWidth; // no-op qword result, account for bits used
                return;
            }
            #endregion

            // The consumed bits were shifted out, leaving only the leftover high bits at the
            // bottom.
            trailingBits = packedWord; // Only the bits not yet shipped out remain in packedWord
        }
    }
}
