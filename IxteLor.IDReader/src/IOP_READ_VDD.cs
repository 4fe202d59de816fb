/*
 * ADC read for the VDD supply, with all behaviour inherited from ReadAdcOperation.
 */
namespace IxteLor.IDReader
{
    internal class IOP_READ_VDD : ReadAdcOperation
    {
        internal IOP_READ_VDD(byte opCode)
            : base(opCode)
        {
        }
    }
}
