using MileVia.MultiPortDevice;

namespace IVISDevices
{
    class CSetMotorMinMaxLimits : IVISDevices.CCommand
    {
        // Min and Max Limits are set for motor number.
        public CSetMotorMinMaxLimits(int motorNum, float min, float max)
            : base(true)
        {
            // min and max are written with their default float ToString; this code does not check
            // that min is below max.
            string strCommand = string.Format(MotorCommandConstants.CMD_SET_MOTOR_MIN_MAX_LIMITS, motorNum.ToString(), min.ToString(), max.ToString());
            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }
    }
}
