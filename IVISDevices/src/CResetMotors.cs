/*
 * Builds a reset-to-factory command for the motors; it takes no arguments.
 */
using MileVia.MultiPortDevice;

namespace IVISDevices
{
    class CResetMotors : IVISDevices.CCommand
    {
        public CResetMotors()
            : base(true)
        {
            // string.Format still parses the constant as a format string, so any literal brace in
            // it must be doubled.
            string strCommand = string.Format(MotorCommandConstants.CMD_RESET_MOTORS_TO_FACTORY);
            byte[] command = CCommand.FromStringToByteArray(strCommand);
            Append(command);
        }
    }
}
