/*
 * An immutable record pairing a decode header with a time stamp and a 64-bit ID; all three are
 * fixed by the internal constructor and only read back through getters.
 */
using System;

namespace IxteLor.IDReader.IDReaderV3
{
    internal class DecodePacket
    {
        readonly DecodeHeaderBase header;
        readonly DateTime timeStamp;
        readonly ulong id;

        public DecodeHeaderBase Header
        {
            get { return header; }
        }

        public DateTime TimeStamp
        {
            get { return timeStamp; }
        }

        public ulong ID
        {
            get { return id; }
        }

        internal DecodePacket(DecodeHeaderBase header, DateTime timeStamp, ulong id)
        {
            this.header = header;
            this.timeStamp = timeStamp;
            this.id = id;
        }
    }
}
