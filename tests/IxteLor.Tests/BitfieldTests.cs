/*
 * Maps properties of an 8-byte buffer onto bit ranges and checks reads and writes bit by bit. The
 * cases include a field crossing a byte boundary, one in the last byte, and requests outside 64
 * bits.
 */
using System;
using IxteLor;
using Xunit;

namespace IxteLor.Tests
{
    public class Register : BitfieldStruct
    {
        public Register() : base(8) { }

        [Bitfield(0, 4)]
        public uint Low { get; set; }

        [Bitfield(6, 5)]
        public byte Straddle { get; set; }

        public bool Flag { [Bitfield(31)] get; [Bitfield(31)] set; }

        [Bitfield(58, 6)]
        public DayOfWeek Top { get; set; }
    }

    public class BitfieldTests
    {
        [Fact]
        public unsafe void PropertiesReadAndWriteTheirBits()
        {
            var r = new Register();
            r.Low = 0x5;
            r.Straddle = 0x1F;
            r.Flag = true;
            // Bit 0 is the lowest bit of Buffer[0]. Low 5 gives 0x05, Straddle 0x1F fills bits
            // 6-10 (0xC0 in byte 0 and 0x07 in byte 1), and Flag sets bit 31 (0x80 in byte 3).
            Assert.Equal(new byte[] { 0xC5, 0x07, 0x00, 0x80 }, new[] { r.Buffer[0], r.Buffer[1], r.Buffer[2], r.Buffer[3] });
            r.Buffer[0] = 0x4A;
            Assert.Equal(0xAu, r.Low);
            // 0x4A leaves 01 in bits 6-7 and byte 1 still gives 111, so Straddle reads 0b11101 =
            // 0x1D.
            Assert.Equal((byte)0x1D, r.Straddle);
            Assert.True(r.Flag);
        }

        [Fact]
        public unsafe void FieldsAtTheEndAndOutOfRange()
        {
            var r = new Register();
            r.Top = DayOfWeek.Saturday;
            // Saturday is 6 and bit 58 is bit 2 of Buffer[7], so 6 << 2 = 0x18.
            Assert.Equal(0x18, r.Buffer[7]);
            Assert.Equal(DayOfWeek.Saturday, r.Top);
            Assert.Equal(0x6ul, r.GetULong(58, 3));
            Assert.Throws<ArgumentException>(() => r.GetULong(64, 1));
            Assert.Throws<ArgumentException>(() => r.SetULong(0, 65, 1));
            Assert.Throws<OverflowException>(() => r.Top = (DayOfWeek)(-1));
        }
    }
}
