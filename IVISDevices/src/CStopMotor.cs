/*
 * Builds a stop command for one motor and appends its bytes when the object is constructed.
 */
using MileVia.MultiPortDevice;

namespace IVISDevices
{
    class CStopMotor : IVISDevices.CCommand
    {
        public CStopMotor(int motorNum)
            : base(true)
        {
            // The motor number is written as a plain decimal and is not range-checked here.
            string strCommand = string.Format(MotorCommandConstants.CMD_STOP_MOTOR, motorNum.ToString());
            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }
    }
}
