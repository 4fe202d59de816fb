/*
 * Interprets the 16-bit header word that opens a decode packet. Bits 4–7 hold the ID type, which
 * picks the concrete header subclass. The packet parser also uses that type to decide how many
 * 16-bit ID words follow. The other bitfields and the subclass's GoodDecode are read from the
 * header object after CreateDecodeHeader loads all 16 bits into it.
 */
using System;

namespace IxteLor.IDReader.IDReaderV3
{
    internal abstract class DecodeHeaderBase : BitfieldStruct
    {
        [Bitfield(13, 3)]
        public uint StreamID { get; set; }
        [Bitfield(10, 3)]
        public uint SignalQuality { get; set; }
        [Bitfield(8, 2)]
        public uint DecoderID { get; set; }
        [Bitfield(4, 4)]
        public IDType IDType { get; set; }

        protected DecodeHeaderBase()
            : base(2)
        {
        }

        public abstract bool GoodDecode { get; }

        /// <summary>
        /// Reads the ID type straight from the raw word because the type decides which subclass to
        /// build; for example, 0x1234 gives (0x1234 &gt;&gt; 4) &amp; 0xF = 3. Any value outside
        /// the listed cases throws ArgumentException, so null is never returned.
        /// </summary>
        public static DecodeHeaderBase CreateDecodeHeader(ushort decodeHeader)
        {
            uint idTypeUint = (uint)((decodeHeader >> 4) & 0xf);
            IDType idType = (IDType) idTypeUint;
            DecodeHeaderBase toReturn;
            switch (idType)
            {
                case IDType.LegacyPChip250:
                case IDType.LegacyPChip500:
                    toReturn = new LegacyPChipDecodeHeader();
                    break;
                case IDType.CodedPChip12:
                case IDType.CodedPChip16:
                case IDType.CodedPChip20:
                case IDType.CodedPChip24:
                case IDType.CodedPChip28:
                case IDType.CodedPChip32:
                    toReturn = new CodedPChipDecodeHeader();
                    break;
                default:
                    throw new ArgumentException("IDType field does not contain a valid IDType", "decodeHeader");
            }
            // Loads all 16 bits only after the subclass is chosen, so every bitfield property,
            // IDType included, reflects the raw word.
            toReturn.SetULong(0, 16, decodeHeader);
            return toReturn;
        }

        /// <summary>
        /// Gives the number of 16-bit words that carry the ID after the timestamp;
        /// DecodePacketParser uses it as the ID builder's target width, and unlisted types throw.
        /// </summary>
        public static int GetIDUShortCount(IDType idType)
        {
            switch (idType)
            {
                case IDType.LegacyPChip250:
                case IDType.LegacyPChip500:
                case IDType.CodedPChip12:
                case IDType.CodedPChip16:
                    return 1;
                case IDType.CodedPChip20:
                case IDType.CodedPChip24:
                case IDType.CodedPChip28:
                case IDType.CodedPChip32:
                    return 2;
                default:
                    throw new ArgumentOutOfRangeException("idType");
            }
        }
    }
}
