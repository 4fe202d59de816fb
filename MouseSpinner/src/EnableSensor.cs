/*
 * Sends "se<id>"; a reply starting "se<id>,0" completes it, and one starting "se<id>,4" reports a
 * timeout.
 */
namespace MouseSpinner
{
    internal class EnableSensor:FirmwareOperation
    {
        protected override string CmdFormat => "se{0}\r";
        protected override string ExpectedCompletion => string.Format("se{0},0", CommandId);
        protected override string TimeoutCondition => string.Format("se{0},4", CommandId);
    }
}
