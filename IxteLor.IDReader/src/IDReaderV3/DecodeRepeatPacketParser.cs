/*
 * Assembles repeat packets from a stream of 16-bit words. StartPacket takes the ID type from the
 * first word and resets the timestamp and ID accumulators, using widths supplied by the owning
 * DecodePacketParser. Receive fills the timestamp first, then the ID, then collects each nonzero
 * word as a repeat word until a zero word ends the packet. Finish builds the packet and reports it
 * back to the owning parser, and an end of frame with a good CRC also finishes. StartPacket must
 * run before Receive.
 */
namespace IxteLor.IDReader.IDReaderV3
{
    using System;
    using System.Collections.Generic;

    internal class DecodeRepeatPacketParser : IIDReaderPacketReceiver
    {
        public const ushort PacketID = 0xFE0;

        private IDType idType;

        private DecodePacketParser.ULongPusher idCreator;

        private DecodePacketParser.ULongPusher timeStampCreator;

        private IList<DecodeRepeatWord> repeatWords;

        private readonly DecodePacketParser decodePacketParser;

        public DecodeRepeatPacketParser(DecodePacketParser decodePacketParser)
        {
            this.decodePacketParser = decodePacketParser;
        }

        /// <summary>
        /// Returns true only when the zero terminator completes the packet; every other word
        /// returns false.
        /// </summary>
        public bool Receive(ushort datum)
        {
            if (!this.timeStampCreator.Full())
            {
                this.timeStampCreator.Push(datum);
            }
            else if (!this.idCreator.Full())
            {
                this.idCreator.Push(datum);
            }
            else if (datum == 0) // end of this packet
            {
                this.Finish();
                return true;
            }
            else
            {
                DecodeRepeatWord repeatWord = new DecodeRepeatWord();
                repeatWord.Value = datum;
                this.repeatWords.Add(repeatWord);
            }

            return false;
        }

        public bool StartPacket(ushort firstDatum)
        {
            // Only the low four bits give the ID type, so for a first word of 0xFE3 the type is 3.
            uint idTypeValue = firstDatum & 0xFu;
            this.idType = (IDType)(byte)(idTypeValue);

            // Seeds the timestamp accumulator with the latest timestamp held by the owning
            // parser's time-stamp receiver, then sets how many words it takes to fill.
            this.timeStampCreator.Reset(this.decodePacketParser.TimeStampUpdateReceiver.CurTimeStamp);
            this.timeStampCreator.TargetWidth = this.decodePacketParser.TimeStampLength;

            this.idCreator.Reset();
            this.idCreator.TargetWidth = DecodeHeaderBase.GetIDUShortCount(this.idType);
            this.repeatWords = new List<DecodeRepeatWord>();

            return false;
        }

        public void EndOfFrame(bool goodCrc)
        {
            // A frame with a bad CRC reports nothing and leaves the partial packet state as it is.
            if (!goodCrc)
            {
                return;
            }

            this.Finish();
        }

        private void Finish()
        {
            // Throws if no packet is in progress (no StartPacket yet, or the packet was already
            // finished) or the ID is not yet filled.
            if (this.repeatWords == null || !this.idCreator.Full())
            {
                throw new InvalidPacketStateException();
            }

            // Shifting left by 8 turns the accumulated value into DateTime ticks; for example 0x10
            // becomes 0x1000, which is 4096 ticks.
            ulong value = this.timeStampCreator.CurULong << 8;
            DecodeRepeatPacket repeatPacket = new DecodeRepeatPacket(this.idType, this.idCreator.CurULong, new DateTime((long)(value)), this.repeatWords);
            // Clearing the list makes a second Finish throw until the next StartPacket.
            this.repeatWords = null;
            this.decodePacketParser.ReportRepeatPacket(repeatPacket);
        }
    }
}
