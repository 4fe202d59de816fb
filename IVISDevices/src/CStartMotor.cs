/*
 * Builds a start command for one motor and appends its bytes when the object is constructed.
 */
using MileVia.MultiPortDevice;

namespace IVISDevices
{
    class CStartMotor : IVISDevices.CCommand
    {
        public CStartMotor(int motorNum)
            : base(true)
        {
            // The motor number fills the only placeholder and is not range-checked here.
            string strCommand = string.Format(MotorCommandConstants.CMD_START_MOTOR, motorNum.ToString());
            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }
    }
}
