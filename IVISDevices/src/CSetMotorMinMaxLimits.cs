using System.Globalization;
using MileVia.MultiPortDevice;

namespace IVISDevices
{
    class CSetMotorMinMaxLimits : IVISDevices.CCommand
    {
        // Min and Max Limits are set for motor number.
        public CSetMotorMinMaxLimits(int motorNum, float min, float max)
            : base(true)
        {
            // min and max are written in the invariant culture; this code does not check that min
            // is below max.
            string strCommand = string.Format(MotorCommandConstants.CMD_SET_MOTOR_MIN_MAX_LIMITS, motorNum.ToString(), min.ToString(CultureInfo.InvariantCulture), max.ToString(CultureInfo.InvariantCulture));
            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }
    }
}
