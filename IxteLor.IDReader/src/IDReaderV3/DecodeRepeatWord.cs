/*
 * Two-byte bitfield view of one repeat word, with DecoderID in the top two bits, SignalQuality in
 * the next three and RepeatCount in the low eleven, while Value spans all sixteen; for example,
 * 0xC805 splits into 3, 1 and 5.
 */
namespace IxteLor.IDReader.IDReaderV3
{
    internal class DecodeRepeatWord : BitfieldStruct
    {
        internal DecodeRepeatWord()
            : base(2)
        {
        }

        [Bitfield(14, 2)]
        public uint DecoderID
        {
            get;
            set;
        }

        [Bitfield(11, 3)]
        public uint SignalQuality
        {
            get;
            set;
        }

        [Bitfield(0, 11)]
        public uint RepeatCount
        {
            get;
            set;
        }

        [Bitfield(0, 16)]
        public ushort Value
        {
            get;
            set;
        }
    }
}
