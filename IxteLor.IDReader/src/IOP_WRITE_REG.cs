/*
 * Sends a register-write command through the shared FX2IOPManager. Both Execute overloads first
 * notify an optional interceptor. DoExecute then builds the packet as the opcode, one index byte
 * and a little-endian 32-bit value, and requires a response of at least nine bytes. Failures are
 * logged together with the index and value, then rethrown.
 */
using System;
using log4net;

namespace IxteLor.IDReader
{
    class IOP_WRITE_REG : FX2InstrumentOperation
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(IOP_WRITE_REG));

        /// <summary>
        /// One hook matches each Execute overload, so an interceptor sees either the register
        /// object or the raw index and value.
        /// </summary>
        internal interface IWriteRegInterceptor
        {
            void BeforeWrite(byte regIndex, uint value);
            void BeforeWrite(FpgaWriteRegister register);
        }

        private IWriteRegInterceptor interceptor;

        internal IOP_WRITE_REG(byte opCode)
            : base(opCode)
        {
        }

        public void Execute(FpgaWriteRegister register)
        {
            if (register == null)
            {
                throw new ArgumentNullException("register");
            }

            if (interceptor != null)
            {
                interceptor.BeforeWrite(register);
            }

            // The register's current Value is what gets written; the register object itself is not
            // changed.
            uint value = register.Value;
            DoExecute(register.Index, value);
        }

        public void Execute(byte regIndex, uint value)
        {
            if (interceptor != null)
            {
                interceptor.BeforeWrite(regIndex, value);
            }

            DoExecute(regIndex, value);
        }

        private void DoExecute(byte regIndex, uint value)
        {
            try
            {
                // Copying the manager into a local makes the null check and the lock apply to the
                // same instance. With no manager, the method returns without sending anything.
                FX2IOPManager localIopManager = IopManager;
                if (localIopManager == null)
                {
                    return;
                }

                // The lock is needed because the manager keeps per-command state from InitCmd
                // through the last Get call.
                lock (localIopManager)
                {
                    uint regStatus = 0;

                    localIopManager.InitCmd(this);
                    localIopManager.PutU8(regIndex, "regIndex");
                    localIopManager.PutU32(value, "value");
                    localIopManager.SendCmd();
                    // 9 is three header bytes, one result byte and four value bytes. The full nine
                    // are required even when the result byte does not lead to reading the value.
                    localIopManager.CheckRsp(9);
                    regStatus = localIopManager.GetU8("result");
                    // A result byte of 0xFF is followed by a 32-bit register value in the
                    // response.
                    if (0xFF == regStatus)
                    {
                        regStatus = localIopManager.GetU32("regValue");
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Error while executing IOP_WRITE_REG.DoExecute: regIndex = {0}, value = {1}", regIndex, value), e);
                // A bare throw keeps the original stack trace after the error is logged.
                throw;
            }
        }

        public void SetLogInterceptor(IWriteRegInterceptor interceptor)
        {
            this.interceptor = interceptor;
        }
    }
}
