/*
 * Declares a write-only FPGA register type that is built from its register index.
 */
namespace IxteLor.IDReader
{
    class CsrWriteRegStartCapture : FpgaWriteRegister
    {
        public CsrWriteRegStartCapture(byte index)
            : base(index)
        {
        }
    }
}
