/*
 * Instrument operations carry an opcode; writing a DAC locks the shared manager, sends the opcode,
 * index and value, checks the reply length and reports success only when the result code is 1.
 */
using IxteLor.ZenlaVio;

namespace IxteLor.IDReader
{
    abstract class FX2InstrumentOperation
    {
        readonly byte opCode;

        internal FX2InstrumentOperation(byte opCode)
        {
            this.opCode = opCode;
        }

        internal FX2IOPManager IopManager { get; set; }
        public byte OperationCode { get { return opCode; } }
        public virtual string OperationName { get { return GetType().Name; } }
    }

    class IOP_WRITE_DAC : FX2InstrumentOperation
    {
        internal IOP_WRITE_DAC(byte opCode) : base(opCode) { }

        public bool Execute(byte dacIndex, ushort dacValue)
        {
            FX2IOPManager manager = IopManager;
            // Without an attached manager nothing is sent and the call returns false.
            if (manager == null)
                return false;

            // Locking the manager keeps command building, sending and reply reading together among
            // callers that lock the same manager.
            lock (manager)
            {
                manager.InitCmd(this);

                manager.PutU8(dacIndex, "dacIndex");
                manager.PutU16(dacValue, "dacValue");

                manager.SendCmd();
                // The reply must report at least 5 bytes, header included.
                manager.CheckRsp(5);

                byte uResCode = manager.GetU8("uResCode");
                return (1 == uResCode);
            }
        }
    }
}
