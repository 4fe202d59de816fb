/*
 * ADC read for the monitor diode, with all behaviour inherited from ReadAdcOperation.
 */
namespace IxteLor.IDReader
{
    internal class IOP_READ_MONITOR_DIODE : ReadAdcOperation
    {
        internal IOP_READ_MONITOR_DIODE(byte opCode)
            : base(opCode)
        {
        }
    }
}
