using System;

namespace IxteLor.IDReader
{
    /// <summary>
    /// The init flags register; bit 0 turns the convolution decoder on.
    /// </summary>
    class CsrWriteRegInitFlags : FpgaWriteRegister
    {
        public CsrWriteRegInitFlags(Byte index)
            : base(index)
        {
        }

        [Bitfield(0, 1)]
        public Boolean EnableConvolution { get; set; }
    }
}
