/*
 * Concrete FX2 interface that creates six operations with fixed codes 0x01, 0x02 and 0x04 to 0x07
 * and registers them in its constructor, binding each to the shared manager. Each operation is
 * exposed through a typed property, with the register read and write ones overriding the base
 * abstract properties. User-record reads and writes go straight to the control pipe rather than
 * through the manager.
 */
namespace IxteLor.IDReader
{
    internal class IDReaderFX2Interface : FX2Interface
    {
        protected internal const byte IOP_NULL = 0x00;
        protected const byte IOP_READ_BLOCK = 0x03;

        /// <summary>
        /// Each code must differ from every other one here, since a duplicate would make
        /// InitInstrumentOperation throw while the object is being built.
        /// </summary>
        private readonly IOP_WRITE_REG iopWriteReg = new IOP_WRITE_REG(0x01);
        private readonly IOP_READ_REG iopReadReg = new IOP_READ_REG(0x02);
        private readonly IOP_WRITE_DAC iopWriteDAC = new IOP_WRITE_DAC(0x04);
        private readonly IOP_READ_PCB_TEMP iopReadLaserPcbTemp = new IOP_READ_PCB_TEMP(0x05);
        private readonly IOP_READ_MONITOR_DIODE iopReadMonitorDiode = new IOP_READ_MONITOR_DIODE(0x06);
        private readonly IOP_READ_VDD iopReadLaserVdd = new IOP_READ_VDD(0x07);

        /// <summary>
        /// Field initializers run before the base constructor, so all six operations already exist
        /// when this body registers them.
        /// </summary>
        internal IDReaderFX2Interface(ZenlaVioDeviceInfo deviceInfo)
            : base(deviceInfo)
        {
            this.InitInstrumentOperation(this.iopWriteReg);
            this.InitInstrumentOperation(this.iopReadReg);
            this.InitInstrumentOperation(this.iopWriteDAC);
            this.InitInstrumentOperation(this.iopReadLaserPcbTemp);
            this.InitInstrumentOperation(this.iopReadMonitorDiode);
            this.InitInstrumentOperation(this.iopReadLaserVdd);
        }

        public override IOP_READ_REG IOP_READ_REG
        {
            get { return this.iopReadReg; }
        }

        public override IOP_WRITE_REG IOP_WRITE_REG
        {
            get { return this.iopWriteReg; }
        }

        public IOP_WRITE_DAC IOP_WRITE_DAC
        {
            get { return this.iopWriteDAC; }
        }

        public IOP_READ_PCB_TEMP IOP_READ_PCB_TEMP
        {
            get { return this.iopReadLaserPcbTemp; }
        }

        public IOP_READ_MONITOR_DIODE IOP_READ_MONITOR_DIODE
        {
            get { return this.iopReadMonitorDiode; }
        }

        public IOP_READ_VDD IOP_READ_VDD
        {
            get { return this.iopReadLaserVdd; }
        }

        /// <summary>
        /// Passes the call straight to the control pipe and returns its success flag; the caller
        /// must supply a buffer holding at least byteCount bytes.
        /// </summary>
        internal unsafe bool PutUserRecord(uint offsetFromUserEnd, uint byteCount, byte* buffer)
        {
            return this.ControlPipe.PutUserRecord(offsetFromUserEnd, byteCount, buffer);
        }

        internal unsafe bool GetUserRecord(uint offsetFromUserEnd, uint byteCount, byte* buffer)
        {
            return this.ControlPipe.GetUserRecord(offsetFromUserEnd, byteCount, buffer);
        }
    }
}
