using System.Globalization;
using MileVia.MultiPortDevice;

namespace IVISDevices
{
    class CSetRunningCurrent : IVISDevices.CCommand
    {
        // running current is set for motor number and value
        public CSetRunningCurrent(int motorNum, bool bIsRunningCurrent, float value, bool calibrated)
            : base(true)
        {
            // flag2 is 1 for calibrated and 0 otherwise.
            int flag2 = calibrated ? 0x1 : 0x0;
            // flag1 is 1 when bIsRunningCurrent is true, which selects the running current rather
            // than the holding current on the same command.
            int flag1 = bIsRunningCurrent ? 0x1 : 0x0;

            // The argument order is motor, flag1, value, flag2, and the float is written in the
            // invariant culture.
            string strCommand = string.Format(
                MotorCommandConstants.CMD_SET_CURRENT,
                motorNum.ToString(), flag1.ToString(), value.ToString(CultureInfo.InvariantCulture), flag2.ToString());

            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }
    }
}
