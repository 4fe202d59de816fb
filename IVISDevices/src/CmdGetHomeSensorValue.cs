using System;
using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;

namespace IVISDevices
{
    class CmdGetHomeSensorValue : IVISDevices.CCommand
    {
        /// <summary>
        /// False until a matching reply is parsed, and also false for any value other than "H".
        /// </summary>
        private bool m_value;

        public CmdGetHomeSensorValue(int motor)
            : base(true)
        {
            // The command is built here with a trailing carriage return rather than taken whole
            // from a format constant, because the reply is matched against the same constant.
            string strCommand = string.Format("{0} {1}\r", MotorCommandConstants.CMD_GET_HOME_SENSOR_VALUE, motor.ToString());
            byte[] command = CCommand.FromStringToByteArray(strCommand);
            base.Append(command);
        }

        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);

            if (strReply != null && device as IVISDevices.MotorInterface != null)
            {
                string[] parts = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // Nothing in this block throws FormatException, so a short or odd reply simply
                // leaves m_value unchanged.
                try
                {
                    if (parts.Length >= 5)
                    {
                        // Third item in reply string should be the command string:
                        if (MotorCommandConstants.CMD_GET_HOME_SENSOR_VALUE == parts[2])
                        {
                            // Fifth item in reply string should the sensor value.
                            // The returned result is 'H' (hit) or 'C' (clr)
                            m_value = 0 == String.Compare(parts[4], "H");
                        }
                    }
                }
                catch (System.FormatException)
                {
                }
            }
        }

        /// <summary>
        /// Get the value of the home sensor.
        /// </summary>
        internal bool HomeSensorValue
        {
            get { return m_value; }
        }
    }
}
