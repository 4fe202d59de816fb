/*
 * Six register types, two each for select, sense and norm numbered 0 and 1, all derive from
 * FpgaWriteRegister and only pass their index byte to the base constructor, adding no behavior of
 * their own.
 */
namespace IxteLor.IDReader
{
    class CsrWriteRegSelect0 : FpgaWriteRegister
    {
        public CsrWriteRegSelect0(byte index) : base(index)
        {
        }
    }

    class CsrWriteRegSense0 : FpgaWriteRegister
    {
        public CsrWriteRegSense0(byte index) : base(index)
        {
        }
    }

    class CsrWriteRegNorm0 : FpgaWriteRegister
    {
        public CsrWriteRegNorm0(byte index) : base(index)
        {
        }
    }

    class CsrWriteRegSelect1 : FpgaWriteRegister
    {
        public CsrWriteRegSelect1(byte index) : base(index)
        {
        }
    }

    class CsrWriteRegSense1 : FpgaWriteRegister
    {
        public CsrWriteRegSense1(byte index) : base(index)
        {
        }
    }

    class CsrWriteRegNorm1 : FpgaWriteRegister
    {
        public CsrWriteRegNorm1(byte index) : base(index)
        {
        }
    }
}
