namespace MouseSpinner
{
    /// <summary>
    /// Obtain the motor position in counts from the control board.
    /// </summary>
    internal class GetMotorPosition : FirmwareOperation
    {
        /// <summary>
        /// Counter position
        /// </summary>
        private uint _counts;
        internal uint Counts => _counts;
        protected override string CmdFormat => "mp{0}\r";
        protected override string ExpectedCompletion => string.Format("mp{0},0", CommandId);
        protected override string TimeoutCondition => string.Format("mp{0},4", CommandId);
        protected override bool TryParseReturnedValue(string response)
        {
            // Parses the value after "mp<id>,0,"; a shorter response makes Substring throw.
            return uint.TryParse(response.Substring(ExpectedCompletion.Length + 1), out _counts);
        }
    }
}
