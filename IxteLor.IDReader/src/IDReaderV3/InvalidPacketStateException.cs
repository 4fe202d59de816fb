/*
 * Thrown by DecodeRepeatPacketParser when a packet is finished with none started or with its ID
 * incomplete.
 */
namespace IxteLor.IDReader.IDReaderV3
{
    using System;

    internal class InvalidPacketStateException : Exception
    {
        public InvalidPacketStateException()
        {
        }
    }
}
