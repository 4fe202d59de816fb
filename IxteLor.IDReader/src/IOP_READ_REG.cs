namespace IxteLor.IDReader
{
    /// <summary>
    /// The IOP read reg.
    /// </summary>
    internal class IOP_READ_REG : FX2InstrumentOperation
    {
        /// <summary>
        /// A read register interceptor interface.
        /// </summary>
        private IReadRegInterceptor interceptor;

        /// <summary>
        /// Initializes a new instance of the <see cref="IOP_READ_REG"/> class.
        /// </summary>
        /// <param name="opCode">
        /// The op code.
        /// </param>
        internal IOP_READ_REG(byte opCode)
            : base(opCode)
        {
        }

        /// <summary>
        /// Execute read operation of register.
        /// </summary>
        /// <param name="register">
        /// The FpgaReadRegister instance.
        /// </param>
        public void Execute(FpgaReadRegister register)
        {
            if (register == null)
            {
                throw new System.ArgumentNullException("register");
            }

            // The raw value is stored on the register before the interceptor sees it.
            uint value = this.DoExecute(register.Index);
            register.Value = value;
            if (this.interceptor != null)
            {
                this.interceptor.AfterRead(register);
            }
        }

        /// <summary>
        /// Execute read operation of the register at the regIndex.
        /// </summary>
        /// <param name="regIndex">
        /// The reg index.
        /// </param>
        /// <returns>
        /// The register value read.
        /// </returns>
        public uint Execute(byte regIndex)
        {
            // This overload returns the raw value and passes only the index and value to the
            // interceptor.
            uint regValue = this.DoExecute(regIndex);
            if (this.interceptor != null)
            {
                this.interceptor.AfterRead(regIndex, regValue);
            }

            return regValue;
        }

        /// <summary>
        /// Handles actual read operation.
        /// </summary>
        /// <param name="regIndex">
        /// The register index.
        /// </param>
        /// <returns>
        /// The read result of the register.
        /// </returns>
        private uint DoExecute(byte regIndex)
        {
            FX2IOPManager iopMgr = this.IopManager;
            if (iopMgr == null)
            {
                // Without an IOP manager no command is sent and 0 is returned, which callers
                // cannot tell apart from a register reading 0.
                return 0u;
            }

            // Locking the manager keeps the command, send and response steps of concurrent
            // operations from interleaving.
            lock (iopMgr)
            {
                uint result = 0u;
                this.IopManager.InitCmd(this);
                this.IopManager.PutU8(regIndex, "regIndex");
                this.IopManager.SendCmd();
                // The response is checked for 9 bytes before any field is read from it.
                this.IopManager.CheckRsp(9);
                // The status byte must be read first to reach the 32-bit value that follows; its
                // value is then replaced.
                result = this.IopManager.GetU8("result");
                result = this.IopManager.GetU32("regValue");
                return result;
            }
        }

        /// <summary>
        /// Sets the debug log for read operation
        /// </summary>
        /// <param name="interceptor">
        /// The interceptor.
        /// </param>
         public void SetLogInterceptor(IReadRegInterceptor interceptor)
        {
            // Passing null turns interception off.
            this.interceptor = interceptor;
        }

        /// <summary>
        /// An interface for read reg interception.
        /// </summary>
        public interface IReadRegInterceptor
        {
            /// <summary>
            /// The method is called after register read with byte index.
            /// </summary>
            /// <param name="regIndex">
            /// The register index.
            /// </param>
            /// <param name="value">
            /// The value.
            /// </param>
            void AfterRead(byte regIndex, uint value);

            /// <summary>
            /// The method is called after register read with FpgaReadRegister instance.
            /// </summary>
            /// <param name="register">
            /// The register instance.
            /// </param>
            void AfterRead(FpgaReadRegister register);
        }
    }
}
