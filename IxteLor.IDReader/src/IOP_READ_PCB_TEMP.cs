/*
 * ADC read for the PCB temperature, with all behaviour inherited from ReadAdcOperation.
 */
namespace IxteLor.IDReader
{
    internal class IOP_READ_PCB_TEMP : ReadAdcOperation
    {
        internal IOP_READ_PCB_TEMP(byte opCode)
            : base(opCode)
        {
        }
    }
}
