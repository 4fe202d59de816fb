/*
 * Turns a stream of 16-bit words from the reader into framed packets. StreamFrameFlag words
 * delimit frames, an Escape word makes the next word be XORed with Flip, and the last word before
 * a flag is a CRC16 compared with the running CRC. Words are handled one step late through
 * lastDatum, so the CRC word never reaches the CRC or a receiver. A packet's first word picks a
 * registered receiver by GetPacketType. Parser state lives in fields, so a frame may span several
 * HandleReadData calls, and errors drop back to waiting for the next flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using log4net;
using IxteLor.USB;
using IxteLor.Checksum;

namespace IxteLor.IDReader.IDReaderV3
{
    internal class IDReaderPacketParser
    {
        private readonly CRC16Calculator crcCalculator = new CRC16Calculator();
        /// <summary>
        /// Any flag word ends the current frame and moves the parser to GotSync.
        /// </summary>
        public const ushort StreamFrameFlag = 0x7EFF;
        public const ushort Escape = 0x7DFF;
        public const ushort Flip = 0x2000;
        private readonly IDictionary<ushort, IIDReaderPacketReceiver> receivers =
            new Dictionary<ushort, IIDReaderPacketReceiver>();

        private static ILog log = LogManager.GetLogger(typeof(IDReaderPacketParser));

        /// <summary>
        /// Starts as WaitingForSync, the default enum value, so words before the first flag are
        /// dropped.
        /// </summary>
        private ParserState state;

        /// <summary>
        /// Points into the buffer of the current HandleReadData call, and HandleError prints from
        /// it.
        /// </summary>
        private unsafe ushort* words;
        private uint numWords;
        /// <summary>
        /// Holds the previous non-Escape word; it is fed to the CRC and receiver only once the next
        /// word shows it is not the trailing CRC.
        /// </summary>
        private ushort lastDatum;
        /// <summary>
        /// Kept across calls, so an Escape that ends one buffer un-flips the first word of the next
        /// buffer.
        /// </summary>
        private bool escaped;
        private ushort receiverID;
        private IIDReaderPacketReceiver currentReceiver;
        private ReadDataHandler interceptor;
        private ErrorInterceptor errorInterceptor;

        public unsafe void HandleReadData(byte* data, uint length) {
            try {
                ReadDataHandler interceptorTmp = interceptor;
                // The interceptor sees the raw bytes before any parsing.
                if (interceptorTmp != null) {
                    interceptorTmp(data, length);
                }
                words = (ushort*) data;
                // An odd trailing byte is ignored; for example, a length of 5 gives 2 words.
                numWords = length/2;
                for (uint i = 0; i < numWords; i++) {
                    ushort datum = words[i];
                    switch (datum) {
                        // An Escape word is not processed itself. It only marks the next word to
                        // be un-flipped; the word before it stays pending in lastDatum.
                        case Escape:
                            escaped = true;
                            continue;
                        case StreamFrameFlag:
                            try {
                                if (state == ParserState.InPacket) {
                                    // The word before the flag was held back and never added to
                                    // the CRC, so it is the frame's transmitted CRC.
                                    ushort tmpCrc = lastDatum;
                                    ushort calcCrc = crcCalculator.CRC;
                                    bool goodCrc = calcCrc == tmpCrc;

                                    if (!goodCrc) {
                                        try {
                                            string rawData = PrintWords((ushort*) data, numWords);
                                            HandleError(string.Format("Bad CRC sent:{0}, calculated:{1}, raw data:{2}.",
                                            tmpCrc, calcCrc, rawData), null);
                                        } catch (Exception ex) {
                                            HandleError("Error reporting bad CRC", ex);
                                        }
                                    }

                                    if (currentReceiver != null) {
                                        // Only a receiver still in the middle of a packet gets
                                        // EndOfFrame; one that already finished was cleared to
                                        // null.
                                        currentReceiver.EndOfFrame(goodCrc);
                                    }
                                }
                            } finally {
                                // got an end of packet
                                state = ParserState.GotSync;
                            }
                            break;
                        default:
                            if (escaped) {
                                escaped = false;
                                // For example, 0x5EFF ^ 0x2000 = 0x7EFF, so a payload flag value
                                // survives escaping.
                                datum ^= Flip;
                            }
                            if (state == ParserState.InPacket) {
                                // if it's not an escape, it's not end of frame.
                                // add to crc and handle the packet
                                crcCalculator.PutUShort(lastDatum);
                                // After a failed receive, the remaining words are dropped until
                                // the next flag.
                                if (!DoReceive(lastDatum)) {
                                    state = ParserState.WaitingForSync;
                                }
                            } else if (state == ParserState.GotSync) {
                                // got sync, only thing it could be is the first payload datum
                                state = ParserState.InPacket;

                                // The CRC is reset at the first payload word, so it covers the
                                // words from this one up to the word before the CRC.
                                crcCalculator.Reset();
                                currentReceiver = null;
                            } else {
                                // didn't get sync, drop byte
                            }
                            break;
                    }
                    // A flag also lands here, but in GotSync the held word is never fed, so a
                    // stored flag is harmless.
                    lastDatum = datum;
                }
            } catch (Exception th) {
                HandleError("Error parsing packet stream", th);
                state = ParserState.WaitingForSync;
            }
        }

        /// <summary>
        /// Takes the 12 bits above the low nibble, and their top 3 bits are the type; for example,
        /// header 0x2340 gives 0x234 and type 1.
        /// </summary>
        public static ushort GetPacketType(ushort packetHeader) {
            const int lenBits = 12;
            const int typeLen = 3;
            const int extLen = 4;
            ushort len = (ushort) (packetHeader >> 4);
            ushort type = (ushort) ((len >> (lenBits - typeLen)) & ((1L << typeLen) - 1));
            // Type 7 reads 4 more bits below the type; for example, header 0xFFF0 gives 0xFFF,
            // with all four bits set, and returns 0xFFF, while 0xE000 gives 0xE00 and returns
            // 0xE0.
            if (type == 0x7) { // extent bits
                var extFlag = (ushort) ((len >> (lenBits - (typeLen + extLen))) & ((1L << extLen) - 1));
                if (extFlag == 0xF) {
                    return len;
                }
                var extSkip = (ushort) (len >> 4);
                return extSkip;
            }
            return type;
        }

        /// <summary>
        /// Assume that lastDatum holds dataword
        /// that hasn't yet gone to CRC
        /// </summary>
        /// <param name="datum"></param>
        /// <returns>true for continue, false for abort</returns>
        private bool DoReceive(ushort datum) {
            // A receiver that returns true from Receive or StartPacket has finished its packet, so
            // the next word is treated as a new header.
            try {
                if (null != currentReceiver) {
                    if (currentReceiver.Receive(datum)) {
                        currentReceiver = null;
                    }
                } else {
                    receiverID = GetPacketType(datum);
                    if (receivers.TryGetValue(receiverID, out currentReceiver)) {
                        if (currentReceiver.StartPacket(datum)) {
                            currentReceiver = null;
                        }
                    } else {
                        HandleError(string.Format("Unknown packet type {0}", receiverID), null);
                        return false;
                    }
                }
                return true;
            } catch (Exception th) {
                HandleError("Exception thrown while trying to send parsed packet to receiver", th);
                return false;
            }
        }

        /// <summary>
        /// Formats length/2 words as four-digit hex, each followed by a space; for example, length
        /// 4 over 0x7EFF and 0x0012 gives "7EFF 0012 ".
        /// </summary>
        public static unsafe string PrintWords(ushort* pbuffer, uint length) {
            ushort* pcurr = pbuffer;
            var sb = new StringBuilder();
            uint numWords = length/2;
            while (numWords-- > 0) {
                ushort read = *pcurr++;
                sb.Append(read.ToString("X4")).Append(" ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Logs the message with a hex dump of the current buffer, then passes the message to the
        /// error interceptor, if one is set.
        /// </summary>
        private unsafe void HandleError(string msg, Exception ex)
        {
            try
            {
                // words still points at the start of the buffer.
                string data = PrintWords(words, numWords);
                log.ErrorFormat("{0} [[{1}]]", msg, data);
            }
            catch (Exception e)
            {
                log.Error(msg, ex);
                log.Error("Error reporting error", e);
                // The exception thrown while formatting is rethrown, and the interceptor is
                // skipped.
                throw;
            }
            if (errorInterceptor != null)
            {
                errorInterceptor(msg, ex);
            }
        }
        public void RegisterReceiver(ushort id, IIDReaderPacketReceiver receiver) {
            // A later registration for the same packet type replaces the earlier one.
            receivers[id] = receiver;
        }

        public void SetReadDataInterceptor(ReadDataHandler interceptor) {
            this.interceptor = interceptor;
        }

        public void SetErrorInterceptor(ErrorInterceptor errorInterceptor) {
            this.errorInterceptor = errorInterceptor;
        }

        public void TestParse(IEnumerable<ushort> testData) {
            foreach (ushort d in testData) {
                uint castDatum = d;
                unsafe {
                    // Each value is widened into a uint and its first two bytes are passed, which
                    // hold the value on little-endian machines, so each word goes through its own
                    // HandleReadData call.
                    byte* datum = (byte*) &castDatum;
                    HandleReadData(datum, sizeof (ushort));
                }
            }
        }

        public delegate void ErrorInterceptor(string message, Exception ex);

        #region Nested type: ParserState
        /// <summary>
        /// WaitingForSync drops words, GotSync expects the first payload word, and InPacket feeds
        /// words to the CRC and receivers.
        /// </summary>
        private enum ParserState {
            WaitingForSync,
            InPacket,
            GotSync
        }
        #endregion
    }
}
