/*
 * Holds one decoded repeat packet, with its ID type, ID, timestamp and repeat words, as built by
 * DecodeRepeatPacketParser when a packet finishes.
 */
namespace IxteLor.IDReader.IDReaderV3
{
    using System;
    using System.Collections.Generic;

    using IxteLor.ZenlaVio;

    internal class DecodeRepeatPacket
    {
        private readonly IDType idType;

        private readonly ulong id;

        private readonly DateTime timeStamp;

        private readonly IList<DecodeRepeatWord> repeatWords;

        public IDType IDType
        {
            get { return this.idType; }
        }

        public ulong ID
        {
            get { return this.id; }
        }

        public DateTime TimeStamp
        {
            get { return this.timeStamp; }
        }

        public IList<DecodeRepeatWord> RepeatWords
        {
            get { return this.repeatWords; }
        }

        public DecodeRepeatPacket(IDType idType, ulong id, DateTime timeStamp, IList<DecodeRepeatWord> repeatWords)
        {
            this.idType = idType;
            this.id = id;
            // Stores the caller's list by reference, not a copy; the parser drops its own
            // reference after building the packet and starts a fresh list for the next one.
            this.repeatWords = repeatWords;
            this.timeStamp = timeStamp;
        }
    }
}
