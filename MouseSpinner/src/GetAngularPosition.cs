namespace MouseSpinner
{
    /// <summary>
    /// Obtain the motor position as an angle from the control board.
    /// </summary>
    internal class GetAngularPosition : FirmwareOperation
    {
        private uint _angle;
        internal uint Angle => _angle;
        protected override string CmdFormat => "ap{0}\r";
        protected override string ExpectedCompletion => string.Format("ap{0},0", CommandId);
        protected override string TimeoutCondition => string.Format("ap{0},4", CommandId);
        protected override bool TryParseReturnedValue(string response)
        {
            // Same layout as the other queries, e.g. "ap5,0,180" yields 180.
            return uint.TryParse(response.Substring(ExpectedCompletion.Length + 1), out _angle);
        }
    }
}
