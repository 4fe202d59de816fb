namespace IxteLor.Checksum
{
    /// <summary>
    /// Running CRC-16/CCITT (polynomial 0x1021, start value 0xFFFF, most significant bit first, no
    /// final XOR) over 16-bit words, each fed as its two bytes in stream order: low byte, then
    /// high byte.
    /// </summary>
    internal class CRC16Calculator
    {
        private ushort crc = 0xFFFF;

        public ushort CRC
        {
            get { return crc; }
        }

        public void Reset()
        {
            crc = 0xFFFF;
        }

        public void PutUShort(ushort datum)
        {
            PutByte((byte)datum);
            PutByte((byte)(datum >> 8));
        }

        private void PutByte(byte value)
        {
            crc ^= (ushort)(value << 8);
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
        }
    }
}
