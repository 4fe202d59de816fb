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
            // nCalibrated is 1 for calibrated and 0 otherwise.
            int nCalibrated = calibrated ? 0x1 : 0x0;
            // nRunningCurrent is 1 when bIsRunningCurrent is true, which selects the running current
            // rather than the holding current on the same command.
            int nRunningCurrent = bIsRunningCurrent ? 0x1 : 0x0;

            // The argument order is motor, nRunningCurrent, value, nCalibrated, and the float is
            // written in the invariant culture.
            string strCommand = string.Format(
                MotorCommandConstants.CMD_SET_CURRENT,
                motorNum.ToString(), nRunningCurrent.ToString(), value.ToString(CultureInfo.InvariantCulture), nCalibrated.ToString());

            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }
    }
}
