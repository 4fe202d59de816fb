/*
 * Write register that holds one 32-bit value at the register index the caller passes to the base
 * class.
 */
using log4net;
using IxteLor.Contracts;
using IxteLor.DataSource;
using IxteLor.IDReader;
using IxteLor.ZenlaVio;
using IxteLor.RFID;
using IxteLor.RFID.Capture;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;

namespace IxteLor.IDReader.IDReaderV3
{
    internal class CsrWriteRegTimeLo : FpgaWriteRegister
    {
        public CsrWriteRegTimeLo(byte index)
            : base(index)
        {
        }

        private uint _timeLo;
        /// <summary>
        /// Declared as Bitfield(0, 32); the property itself only stores and returns the value.
        /// </summary>
        [Bitfield(0, 32)]
        public uint TimeLo
        {
            get { return _timeLo; }
            set { _timeLo = value; }
        }
    }
}
