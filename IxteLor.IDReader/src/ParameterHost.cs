namespace IxteLor.IDReader
{
    /// <summary>
    /// Keeps one parameter block in memory and stores it to, or recalls it from, the device user
    /// record that ends byteCount bytes after the given offset from the end of the user area.
    /// </summary>
    internal abstract class ParameterHost<TParameters> : IParameterHost<TParameters>
        where TParameters : ParameterStruct, new()
    {
        private readonly IDReaderFX2Interface controlInterface;
        private readonly uint offset;
        private readonly uint byteCount;
        private readonly TParameters settings = new TParameters();

        protected ParameterHost(IDReaderFX2Interface controlInterface, uint offset, int byteCount)
        {
            this.controlInterface = controlInterface;
            this.offset = offset;
            this.byteCount = (uint)byteCount;
        }

        public TParameters Settings
        {
            get { return settings; }
        }

        protected IDReaderFX2Interface ControlInterface
        {
            get { return controlInterface; }
        }

        public abstract void Set();

        /// <summary>
        /// Loads Settings from the device; false if the record could not be read.
        /// </summary>
        public virtual unsafe bool Recall()
        {
            return controlInterface.GetUserRecord(offset, byteCount, ((IParameters)settings).Buffer);
        }

        public virtual unsafe void Store()
        {
            controlInterface.PutUserRecord(offset, byteCount, ((IParameters)settings).Buffer);
        }
    }
}
