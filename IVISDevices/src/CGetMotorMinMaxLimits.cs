using System;
using System.Globalization;
using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;

namespace IVISDevices
{
    class CGetMotorMinMaxLimits : IVISDevices.CCommand
    {
        // The min and max limit values for the motor set 
        private float m_minLimit;
        /// <summary>
        /// Both limits stay 0 until a reply with this command tag parses.
        /// </summary>
        private float m_maxLimit;

        // Call the device to get the min and max limit values for the motor number.
        public CGetMotorMinMaxLimits(int motorNum)
            : base(true)
        {
            string strCommand = string.Format(MotorCommandConstants.CMD_GET_MOTOR_MIN_MAX_LIMITS, motorNum.ToString());
            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }

        // Response from the device for the get min max limits.
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);

            if (strReply != null && device as IVISDevices.MotorInterface != null)
            {
                string[] parts = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                try
                {
                    // The max is read from parts[5], so a sixth field is needed as well.
                    if (parts.Length >= 6)
                    {
                        // Third item in reply string should be the command string:
                        if (MotorCommandConstants.PARSE_GET_MOTOR_MIN_MAX_LIMITS == parts[2])
                        {
                            // Fifth item in reply string should be the min value
                            m_minLimit = float.Parse(parts[4], CultureInfo.InvariantCulture);

                            // Sixth item in reply string should be the max value
                            m_maxLimit = float.Parse(parts[5], CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (System.FormatException)
                {
                }
            }
        }

        /// <summary>
        /// Gets the min limit.
        /// </summary>
        internal float getMinLimit
        {
            get { return m_minLimit; }
        }

        /// <summary>
        /// Gets the max limit.
        /// </summary>
        internal float getMaxLimit
        {
            get { return m_maxLimit; }
        }
    }
}
