using MileVia.MultiPortDevice;

namespace IVISDevices
{
    /// <summary>
    /// Builds one start command for the motors given by motorMask and appends its bytes when
    /// constructed.
    /// </summary>
    class CStartMotors : IVISDevices.CCommand
    {
        public CStartMotors(int motorMask)
            : base(true)
        {
            // The mask is written as a single decimal integer, so 5 becomes "5".
            string strCommand = string.Format(MotorCommandConstants.CMD_START_MOTORS, motorMask.ToString());
            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }
    }
}
