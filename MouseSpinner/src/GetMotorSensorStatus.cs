namespace MouseSpinner
{
    /// <summary>
    /// Obtain motor sensor state over com port to the control board.
    /// </summary>
    internal class GetMotorSensorStatus : FirmwareOperation
    {
        private ulong _counts;
        public ulong Counts => _counts;
        protected override string CmdFormat => "ms{0}\r";
        protected override string ExpectedCompletion => string.Format("ms{0},0", CommandId);
        protected override string TimeoutCondition => string.Format("ms{0},4", CommandId);
        protected override bool TryParseReturnedValue(string response)
        {
            // Returns false rather than throwing when the value field is not a number.
            return ulong.TryParse(response.Substring(ExpectedCompletion.Length + 1), out _counts);
        }
    }
}
