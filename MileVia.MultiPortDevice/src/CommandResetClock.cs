/*
 * Command object whose bytes are the reset-clock request with its carriage return; it leaves any
 * reply handling to the base class.
 */
namespace MileVia.MultiPortDevice
{
    public class CommandResetClock : CCommand
    {
        internal class ConstantCommands
        {
            internal static string CMD_RESET_CLOCK = "RESET_CLOCK\r";
        }

        public CommandResetClock() : base(false) 
        {
            byte[] p = CCommand.FromStringToByteArray(CommandResetClock.ConstantCommands.CMD_RESET_CLOCK);
            Append(p);
        }
    }
}
