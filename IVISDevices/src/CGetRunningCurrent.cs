using System;
using System.Globalization;
using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;

namespace IVISDevices
{
    class CGetRunningCurrent : IVISDevices.CCommand
    {
        /// <summary>
        /// Stays 0 until a matching reply with a parsable current arrives.
        /// </summary>
        private float m_runningCurrent;

        public CGetRunningCurrent(int motorNum, bool bIsRunningCurrent, bool calibrated)
            : base(true)
        {
            int nCalibrated = calibrated ? 0x1 : 0x0;
            int nRunningCurrent = bIsRunningCurrent ? 0x1 : 0x0;

            // This uses the same command as CGetHoldingCurrent; only nRunningCurrent decides which
            // current is asked for.
            string strCommand = string.Format(MotorCommandConstants.CMD_GET_CURRENT, motorNum.ToString(), nRunningCurrent.ToString(), nCalibrated.ToString());
            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }

        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);

            if (strReply != null && device as IVISDevices.MotorInterface != null)
            {
                string[] parts = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                try
                {
                    // The current is read from the seventh field, parts[6], so the reply must
                    // carry at least seven fields for the read to happen.
                    if (parts.Length >= 7)
                    {
                        // Third item in reply string should be the command string:
                        if (MotorCommandConstants.PARSE_GET_CURRENT == parts[2])
                        {
                            // Seventh item in reply string should be the current
                            m_runningCurrent = float.Parse(parts[6], CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (System.FormatException)
                {
                }
            }

        }

        /// <summary>
        /// Gets the running current.
        /// </summary>
        internal float getRunningCurrent
        {
            get { return m_runningCurrent; }
        }
    }
}
