namespace IxteLor.ZenlaVio
{
    // This is a 4-byte structure that we use to store control request information
    // - request command (driver specific)
    // - reserved byte
    // - request parameter, in this case the offset that informs the driver where we want to read/write
    /// <summary>
    /// Field order here defines the four-byte control request layout sent to the reader.
    /// </summary>
    public class ZENLAVIO_CONTROL_REQUEST : BitfieldStruct
    {
        byte request;
        byte reserved;
        ushort offset;

        internal ZENLAVIO_CONTROL_REQUEST() : base(4) { }

        internal byte bRequest // driver specific command
        {
            // Getter and setter carry the same bit range so packing and unpacking agree.
            [Bitfield(0, 8)]
            get { return request; }
            [Bitfield(0, 8)]
            set { request = value; }
        }

        internal byte bReserved
        {
            [Bitfield(8, 8)]
            get { return reserved; }
            [Bitfield(8, 8)]
            set { reserved = value; }
        }

        /// <summary>
        /// Bits 16 to 31 fill the last two bytes, so the three fields exactly cover the 4-byte size
        /// passed to the base.
        /// </summary>
        internal ushort wOffset
        {
            [Bitfield(16, 16)]
            get { return offset; }
            [Bitfield(16, 16)]
            set { offset = value; }
        }
    }
}
