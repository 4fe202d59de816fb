/*
 * Base class for FPGA registers whose value is fetched from the device through an attached read
 * operation.
 */
using System;

namespace IxteLor.IDReader
{
    abstract class FpgaReadRegister : FpgaRegisterBase
    {
        internal IOP_READ_REG iopReadReg;

        internal FpgaReadRegister(byte index)
            : base(index)
        {
        }

        /// <summary>
        /// Throws unless a read operation has been attached. Otherwise it runs that operation on
        /// this register, stamps the access time and returns Value.
        /// </summary>
        public virtual uint Read()
        {
            if (iopReadReg == null)
            {
                throw new FpgaRegisterInitializationException(string.Format("Register {0} has no device target initialized", Name));
            }
    
            iopReadReg.Execute(this);
            this.LastAccessTime = DateTime.Now;
            return this.Value;
        }
    }

}
