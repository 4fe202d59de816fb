/*
 * Holds count, state and enable values for a register derived from FpgaWriteRegister, passing the
 * constructor's index straight to the base class and tagging each property with a Bitfield
 * attribute.
 */
using System;

namespace IxteLor.IDReader
{
    class CsrWriteRegBlockRead : FpgaWriteRegister
    {
        UInt32 _Count;
        BlockReadState _State;
        bool _Enable;

        public CsrWriteRegBlockRead(Byte index)
            : base(index)
        {
        }

        /// <summary>
        /// The setters store any value as given, without checking it against the numbers in its
        /// Bitfield attribute.
        /// </summary>
        [Bitfield(0, 11)]
        public UInt32 Count
        {
            get { return _Count; }
            set { _Count = value; }
        }

        [Bitfield(16, 1)]
        public BlockReadState State
        {
            get { return _State; }
            set { _State = value; }
        }

        [Bitfield(31, 1)]
        public Boolean Enable
        {
            get { return _Enable; }
            set { _Enable = value; }
        }
    }
}
