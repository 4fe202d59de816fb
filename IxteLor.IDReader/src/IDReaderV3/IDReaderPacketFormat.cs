/*
 * Types for the packet interface: callbacks for decode and repeat packets, settings for repeat
 * frequency and pre-repeat count, a receiver fed 16-bit data per packet and frame, an interceptor,
 * and legacy decode status codes.
 */
using IxteLor.RFID.Capture;

namespace IxteLor.IDReader.IDReaderV3
{
    internal delegate void DecodePacketEventHandler(DecodePacket decodePacket);

    internal delegate void DecodeRepeatPacketEventHandler(DecodeRepeatPacket decodePacket);

    internal enum RepeatIDPacketFrequency : uint
    {
        Off = 0,
        Low = 2,
        Medium = 4,
        High = 6
    }

    internal enum PreRepeatCount : uint
    {
        /// <summary>
        /// Each member's value is its count minus one, so Four is written as 3.
        /// </summary>
        One = 0,
        Two = 1,
        Three = 2,
        Four = 3
    }

    internal interface IIDReaderPacketReceiver
    {
        bool Receive(ushort datum);
        bool StartPacket(ushort firstDatum);
        void EndOfFrame(bool goodCrc);
    }

    internal interface IDecodePacketInterceptor
    {
        void InterceptPacket(DecodePacket packet);
        void InterceptRepeatPacket(DecodeRepeatPacket packet);
        void ReportEndOfFrame(bool goodCrc);
    }

    // For legacy reasons, these are backwards.. bleah (see PPLink.c).
    internal enum LegacyDecodeStatus : byte
    {
        NoWalking = 0x00,
        /// <summary>
        /// Lost n is stored as 0x10 minus n; for example, Lost1 is 0x0F and Lost6 is 0x0A.
        /// </summary>
        Lost1 = 0x0F,
        Lost2 = 0x0E,
        Lost3 = 0x0D,
        Lost4 = 0x0C,
        Lost5 = 0x0B,
        Lost6 = 0x0A
        // All missing bit patterns are signals.
    }
}
