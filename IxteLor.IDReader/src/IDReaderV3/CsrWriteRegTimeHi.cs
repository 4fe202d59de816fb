/*
 * Holds a register's upper time value and a timestamp size code, and on each write passes the
 * decoded timestamp length to the shared packet parser before the base register write runs.
 */
using PostSharp;
using PostSharp.Aspects;
using PostSharp.Extensibility;

namespace IxteLor.IDReader.IDReaderV3
{
    class CsrWriteRegTimeHi : FpgaWriteRegister
    {
        private readonly DecodePacketParser decodeParser;

        public CsrWriteRegTimeHi(byte index, DecodePacketParser decodeParser)
            : base(index)
        {
            this.decodeParser = decodeParser;
        }

        private uint timeHi;


        [Bitfield(0, 24)]
        public uint TimeHi
        {
            get
            {
                return timeHi;
            }
            set
            {
                timeHi = value;
            }
        }

        private uint timeStampSz;


        [Bitfield(30, 2)]
        public uint TimeStampSz
        {
            get
            {
                return timeStampSz;
            }
            set
            {
                timeStampSz = value;
            }
        }

        public override void Write()
        {
            // The size code is zero-based, so the parser length is one more than it: for example,
            // a code of 2 sets TimeStampLength to 3.
            decodeParser.TimeStampLength = (int)TimeStampSz + 1;
            base.Write();
        }
    }
}
