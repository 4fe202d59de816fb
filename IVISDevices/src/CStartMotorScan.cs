/*
 * Builds a motor scan command from four integers and appends its bytes when the object is
 * constructed.
 */
using MileVia.MultiPortDevice;

namespace IVISDevices
{
    class CStartMotorScan : IVISDevices.CCommand
    {
        public CStartMotorScan(int motor, int steps, int ms_delay, int count)
            : base(true)
        {
            // The values fill placeholders zero to three in this order: motor, steps, ms_delay,
            // count. None of them is checked here.
            string strCommand = string.Format(
                MotorCommandConstants.CMD_START_MOTOR_SCAN,
                motor.ToString(), steps.ToString(), ms_delay.ToString(), count.ToString());

    		byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }
    }
}
