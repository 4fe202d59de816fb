using MileVia.MultiPortDevice;

namespace IVISDevices
{
    class CSetMotorOverrideLimitSensors : IVISDevices.CCommand
    {
        // Method to true means to set method override limit sensors to true.
        // Method to false means to set method override limit sensors to false.
        public CSetMotorOverrideLimitSensors(int motorNum, bool bOverride)
            : base(true)
        {
    		// bOverride becomes 1 or 0 in the command text.
    		int flag = bOverride ? 0x1 : 0x0;
            string strCommand = string.Format(MotorCommandConstants.CMD_OVERRIDE_LIMIT_SENSORS, motorNum.ToString(), flag.ToString());
            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }
    }
}
