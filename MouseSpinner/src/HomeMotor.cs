namespace MouseSpinner
{
    /// <summary>
    /// Sets the motor position to zero.
    /// </summary>
    internal class HomeMotor : FirmwareOperation
    {
        /// <summary>
        /// Completes on "hm&lt;id&gt;,0"; callers allow a longer timeout than for settings.
        /// </summary>
        protected override string CmdFormat => "hm{0},1\r";
        protected override string ExpectedCompletion => string.Format("hm{0},0", CommandId);
        protected override string TimeoutCondition => string.Format("hm{0},4", CommandId);
    }
}
