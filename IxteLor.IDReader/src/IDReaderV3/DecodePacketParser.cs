/*
 * Assembles decode packets from a stream of 16-bit words and hands each finished packet to an
 * optional interceptor and then a handler. StartPacket takes the header word, seeds a timestamp
 * builder with the last full timestamp held by the nested update parser, and sizes an ID builder
 * from the header's ID type. Receive then feeds timestamp words first and ID words after them
 * until the ID is complete. Full timestamps arrive separately through TimeStampUpdateParser, and
 * CurTimeStamp stays zero until one has finished. Repeat packets come back through
 * ReportRepeatPacket.
 */
using System;
using IxteLor.Contracts;

namespace IxteLor.IDReader.IDReaderV3
{
    internal class DecodePacketParser : IIDReaderPacketReceiver
    {
        private readonly DecodeRepeatPacketParser repeatPacketParser;
        internal readonly TimeStampUpdateParser timeStampUpdateParser;
        private DecodeHeaderBase curHeader;
        private ULongPusher timeStampCreator;
        private ULongPusher idCreator;
        private IDecodePacketInterceptor interceptor;
        private readonly DecodePacketEventHandler handler;
        private readonly DecodeRepeatPacketEventHandler repeatHandler;

        public DecodePacketParser([NotNull] DecodePacketEventHandler handler, [NotNull] DecodeRepeatPacketEventHandler repeatHandler,
	        [NotNull] TimeStampUpdateParser.GotTimeStampDelegate gotTimeStampDelegate)
        {
            if (handler == null)
                throw new ArgumentNullException("handler");
            if (repeatHandler == null)
                throw new ArgumentNullException("repeatHandler");
            this.handler = handler;
            this.repeatHandler = repeatHandler;
            // The single time word replaces the low 16 bits of the last full timestamp update.
            TimeStampLength = 1;
            repeatPacketParser = new DecodeRepeatPacketParser(this);
            timeStampUpdateParser = new TimeStampUpdateParser(gotTimeStampDelegate);
        }

        public DecodeRepeatPacketParser RepeatPacketParser { get { return repeatPacketParser; } }

        public int TimeStampLength
        {
            get { return timeStampCreator.TargetWidth; }
            set { timeStampCreator.TargetWidth = value; }
        }

        public TimeStampUpdateParser TimeStampUpdateReceiver { get { return timeStampUpdateParser;} }

        /// <summary>
        /// Sends each word to the first builder that is not yet full, timestamp before ID, and
        /// returns true only on the word that completes the ID.
        /// </summary>
        public bool Receive(ushort datum)
        {
            if (!timeStampCreator.Full())
                timeStampCreator.Push(datum);
            else if (!idCreator.Full())
                idCreator.Push(datum);
            if (idCreator.Full())
            {
                // The assembled timestamp is shifted up 8 bits and then used as the DateTime tick
                // count.
                ulong uLongTimeStamp = timeStampCreator.CurULong << 8;
                DecodePacket packet = new DecodePacket(curHeader, new DateTime((long)uLongTimeStamp), idCreator.CurULong);
                // Clears the header once the packet is built, so StartPacket has to set a new one
                // before the next packet.
                curHeader = null;
                if (interceptor != null)
                    interceptor.InterceptPacket(packet);
                if (handler != null)
                    handler(packet);
                return true;
            }
            return false;
        }

        public bool StartPacket(ushort firstDatum)
        {
            curHeader = DecodeHeaderBase.CreateDecodeHeader(firstDatum);
            // Seeding with the last full timestamp means only the low words that Receive
            // overwrites change; for example, with CurTimeStamp 0x00AB_1111_2222_3333 and one word
            // 0x4444 the result is 0x00AB_1111_2222_4444.
            timeStampCreator.Reset(timeStampUpdateParser.CurTimeStamp);
            idCreator.Reset();
            idCreator.TargetWidth = DecodeHeaderBase.GetIDUShortCount(curHeader.IDType);
            return false;
        }

        public void EndOfFrame(bool goodCrc)
        {
            if (interceptor != null)
                interceptor.ReportEndOfFrame(goodCrc);
        }

        public void SetInterceptor(IDecodePacketInterceptor interceptor)
        {
            this.interceptor = interceptor;
         }

        /// <summary>
        /// Calls the repeat handler before the interceptor, the reverse of the order Receive uses
        /// for normal packets.
        /// </summary>
        internal void ReportRepeatPacket(DecodeRepeatPacket repeatPacket)
        {
            repeatHandler(repeatPacket);
            if (interceptor != null)
                interceptor.InterceptRepeatPacket(repeatPacket);
        }

        internal class TimeStampUpdateParser : IIDReaderPacketReceiver
        {
            private readonly GotTimeStampDelegate gotTimeStampDelegate;
            public ulong CurTimeStamp;
            private ulong buildingTimeStamp;
            private int wordsLeft;

            public TimeStampUpdateParser(GotTimeStampDelegate gotTimeStampDelegate)
            {
                this.gotTimeStampDelegate = gotTimeStampDelegate;
            }

            public bool Receive(ushort datum)
            {
                // Decrementing before shifting places the words at 32, 16 and then 0 bits; for
                // example, first word 0x00AB followed by 0x1111, 0x2222 and 0x3333 yields
                // 0x00AB_1111_2222_3333.
                wordsLeft--;
                ulong bigDatum = datum;
                bigDatum <<= (wordsLeft * 16);
                buildingTimeStamp |= bigDatum;
                if (wordsLeft == 0)
                {
                    // CurTimeStamp changes only after all three words have arrived, so a partial
                    // update never seeds a packet.
                    CurTimeStamp = buildingTimeStamp;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Signals the delegate, then places the low 8 bits of the first word at bits 48–55;
            /// the three following words fill bits 47–0, most significant first.
            /// </summary>
            public bool StartPacket(ushort firstDatum)
            {
                gotTimeStampDelegate();
                ulong bigFirstDatum = (uint)(firstDatum & 0xff);
                const int shiftAmount = 3 * 16;
                buildingTimeStamp = (bigFirstDatum << shiftAmount);
                wordsLeft = 3;
                return false;
            }

            public void EndOfFrame(bool goodCrc)
            {}

            internal delegate void GotTimeStampDelegate();
        }

        /// <summary>
        /// Fills a ulong 16 bits at a time, lowest word first, and counts pushes against
        /// TargetWidth; a width of 0 counts as full at once.
        /// </summary>
        internal struct ULongPusher
        {
            public int TargetWidth;
            public int CurIndex;
            public ulong CurULong;

            public void Reset()
            {
                CurIndex = 0;
                CurULong = 0;
            }

            public void Reset(ulong startUlong)
            {
                CurIndex = 0;
                CurULong = startUlong;
            }

            public void Push(ushort datum)
            {
                ulong bigDatum = datum;
                bigDatum <<= (CurIndex * 16);
                // Clears the target 16-bit slot before OR-ing, so seeded bits there are replaced
                // rather than merged; for example, 0x6789_ABCD with 0x1111 pushed at index 0 gives
                // 0x6789_1111.
                CurULong = (CurULong & ~(0xFFFFUL << (CurIndex * 16))) | bigDatum;
                CurIndex++;
            }

            public bool Full()
            {
                return CurIndex >= TargetWidth;
            }
        }
    }
}
