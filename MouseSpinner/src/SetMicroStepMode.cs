namespace MouseSpinner
{
    /// <summary>
    /// Microstepping steps paremter  for the MVI-2
    /// </summary>
    internal class SetMicroStepMode : FirmwareOperation
    {
        /// <summary>
        /// Select the desired microstep mode
        /// </summary>
        internal enum StepMode
        {
            Full,
            Half,
            Quarter,
            /// <summary>
            /// The enum value, 0 to 3, is what goes on the wire, not the divisor.
            /// </summary>
            Sixteenth
        };

        private readonly StepMode _mode;
        /// <summary>
        /// Create a microstep mode command for the MVI-2 
        /// </summary>
        /// <param name="mode">Which microstep mode to select</param>
        internal SetMicroStepMode(StepMode mode)
        {
            _mode = mode;
        }
        /// <summary>
        /// Get the command to send to the MVI-2
        /// </summary>
        protected override string CmdFormat => $"us{{0}},{(int) _mode}\r";

        /// <summary>
        /// the response to expect when the command completes
        /// </summary>
        protected override string ExpectedCompletion => $"us{CommandId},0";

        /// <summary>
        /// The error response to look for to determine the command did not complete.
        /// </summary>
        protected override string TimeoutCondition => string.Format("us{0},4", CommandId);
    }
}
