/*
 * Base for operations that read one ADC value through the shared FX2IOPManager, plus a helper that
 * turns a raw reading into a signed integer.
 */
namespace IxteLor.IDReader
{
    internal abstract class ReadAdcOperation : FX2InstrumentOperation
    {
        internal ReadAdcOperation(byte opCode)
            : base(opCode)
        {
        }

        /// <summary>
        /// Returns false without touching adcVal if the operation was never registered and so has
        /// no manager. Locking the shared manager stops commands from other operations interleaving
        /// with this one. A result code of 1 means success and copies the returned value; any other
        /// code sets adcVal to 0.
        /// </summary>
        public virtual bool Execute(ref uint adcVal)
        {
            FX2IOPManager iopManager = IopManager;
            if (iopManager == null)
            {
                return false;
            }

            lock (iopManager)
            {
                iopManager.InitCmd(this);
                iopManager.SendCmd();
                iopManager.CheckRsp(7);

                if (1 == iopManager.GetU8("uResCode"))
                {
                    adcVal = iopManager.GetU16("adcVal");
                    return true;
                }
                adcVal = 0;
                return false;
            }
        }

        /// <summary>
        /// This function is separated out so it can test different candidate conversion methods independent from the FX2
        /// </summary>
        public static int AdcValToInt(uint uVal)
        {
            // Treats bit 9 as the sign of a 10-bit two's-complement value and sign-extends it:
            // 0x3FF gives -1, 0x200 gives -512, and 0x1FF stays 511.
            if ((uVal & 0x0200) != 0)
            {
                return (int)(0xFFFFFFFFFFFFFE00 | uVal);
            }
            return (int)uVal;
        }
    }
}
