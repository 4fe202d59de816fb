using System.Globalization;
using MileVia.MultiPortDevice;

namespace IVISDevices
{
    class CSetHoldingCurrent : IVISDevices.CCommand
    {
        // holding current is set for motor number and value
        public CSetHoldingCurrent(int motorNum, bool bIsRunningCurrent, float value, bool calibrated)
            : base(true)
        {
            // Passing false here makes this a holding-current set; passing true sends the same
            // command as CSetRunningCurrent.
            int nRunningCurrent = bIsRunningCurrent ? 0x1 : 0x0;
            int nCalibrated = calibrated ? 0x1 : 0x0;

            // The argument order is motor, nRunningCurrent, value, nCalibrated, the same as in
            // CSetRunningCurrent.
            string strCommand = string.Format(
                MotorCommandConstants.CMD_SET_CURRENT,
                motorNum.ToString(), nRunningCurrent.ToString(), value.ToString(CultureInfo.InvariantCulture), nCalibrated.ToString());

            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }
    }
}
