namespace MouseSpinner
{
    /// <summary>
    /// Get the firmware version.  
    /// 
    /// This firmware operation has two modes firmware version and boot loader version.  
    /// The object takes a parameter which tells which revision of firmware the control should be reading back.
    /// </summary>
    internal class GetFirmwareRevision : FirmwareOperation
    {
        private readonly FirmwareType _type;
        private ushort _version;

        /// <summary>
        /// which code image to query version of
        /// </summary>
        public enum FirmwareType
        {
            Bootloader,
            Application
        }

        public ushort Version => _version;

        /// <summary>
        /// Create the object and configure it to get the application revision
        /// or boot loader revision
        /// </summary>
        /// <param name="type"></param>
        internal GetFirmwareRevision(FirmwareType type)
        {
            _type = type;
        }

        /// <summary>
        /// format and command to actually get the revision
        /// </summary>
        protected override string CmdFormat => string.Format("fw{{0}},{0}\r", (int) _type);

        /// <summary>
        /// the response expected when the query is complete
        /// </summary>
        protected override string ExpectedCompletion => string.Format("fw{0},0", CommandId);
        /// <summary>
        /// the response if the command times out
        /// </summary>
        protected override string TimeoutCondition => string.Format("fw{0},4", CommandId);

        /// <summary>
        /// attempt to interpret the version information after a version query
        /// </summary>
        /// <param name="response">the response string from the device</param>
        /// <returns></returns>
        protected override bool TryParseReturnedValue(string response)
        {
            // Skips the completion prefix and its separating comma, e.g. "fw3,0,112" with ID 3
            // yields 112.
            return ushort.TryParse(response.Substring(ExpectedCompletion.Length + 1), out _version);
        }
    }
}
