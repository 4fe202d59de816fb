namespace MouseSpinner
{
    /// <summary>
    /// Send a bare carriage return to clear the control board's command input.
    /// </summary>
    internal class ClearBoard : FirmwareOperation
    {
        /// <summary>
        /// Completes on the ack "e0" alone, since no completion string is given.
        /// </summary>
        protected override string CmdFormat => "\r";
        protected override string ExpectedAck => "e0";
        protected override string ExpectedCompletion => null;
        protected override string TimeoutCondition => null;
    }
}
