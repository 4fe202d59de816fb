/*
 * Defines the text command set for the temperature controller (device 102) and one command class
 * per request. Each class formats its command string ending in a carriage return, turns it into
 * bytes with FromStringToByteArray, and appends them to an empty synchronous command. Query
 * classes override ParseReply: the shared base first sets Status from the reply, then, if the
 * reply's third word echoes the expected keyword, the fourth word is parsed into a field read
 * through an internal property. TemperatureInterface builds these objects, submits them and reads
 * their results.
 */
using System;
using System.Globalization;
using System.Text;
using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;

namespace IVISDevices
{
    /// <summary>
    /// Holds the device ID, the device name and the three named-pipe names given to the device base
    /// class. It also holds the format strings sent to the device and the keywords expected as the
    /// third word of a reply.
    /// </summary>
    class TempCommandConstants
    {
        internal const int DEVICE_ID    = 102;
        internal const string DEVICE_NAME     = "Temperature";
        internal const string NAMED_PIPE_IN_PORT	= "Temperature_in_pipe";
        internal const string NAMED_PIPE_EV_PORT	= "Temperature_ev_pipe";
        internal const string NAMED_PIPE_RD_PORT	= "Temperature_rd_pipe";

        /// <summary>
        /// {0} is filled with 1 or 0, so enabling sends "SET_ENABLE 1\r".
        /// </summary>
        internal static string CMD_SET_ENABLE = "SET_ENABLE {0}\r";
        internal static string CMD_GET_ENABLE = "GET_ENABLE\r";
        /// <summary>
        /// PARSE_ constants have no carriage return because they are compared against split reply
        /// words.
        /// </summary>
        internal static string PARSE_GET_ENABLE = "GET_ENABLE";

        internal static string CMD_READ_THERMISTOR = "READ_THERMISTOR\r";
        internal static string PARSE_READ_THERMISTOR = "READ_THERMISTOR";

        internal static string CMD_GET_TEMP = "GET_TEMP\r";
        internal static string PARSE_GET_TEMP = "GET_TEMP";

        internal static string CMD_SET_TEMP_SETPOINT = "SET_TEMP_SETPOINT {0}\r";
        internal static string CMD_GET_TEMP_SETPOINT = "GET_TEMP_SETPOINT\r";
        internal static string PARSE_GET_TEMP_SETPOINT = "GET_TEMP_SETPOINT";
    }

    /// <summary>
    /// Base Class for Temperature Controller Commands
    /// </summary>
    class CTempCommand : CCommand
    {
        public CTempCommand(ref byte[] Addition, bool bSynchronous)
            : base(ref Addition, bSynchronous)
        {
        }

        protected CTempCommand(bool bSynchronous)
            : base(bSynchronous)
        {
        }

        /// <summary>
        /// With no format arguments the format string is sent as is, so braces in it are not
        /// processed. With arguments, the placeholders are filled; for example
        /// CreateCommand(CMD_SET_TEMP_SETPOINT, true, 25) yields "SET_TEMP_SETPOINT 25\r".
        /// </summary>
        public static CCommand CreateCommand(string strFormat, bool bSynchronous, params object[] parameters)
        {
            string strCommand;
            if (parameters != null && parameters.Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat(strFormat, parameters);
                strCommand = sb.ToString();
            }
            else
            {
                strCommand = strFormat;
            }
            byte[] cmdArray = FromStringToByteArray(strCommand);
            return new CTempCommand(ref cmdArray, bSynchronous);
        }
    }

    //Enable PWM output based on temperature setpoint
    class CmdEnableTemp : CTempCommand
    {		
		/// <summary>
		/// Uses the protected constructor so the command starts empty, then appends the formatted
		/// bytes. True is passed as bSynchronous.
		/// </summary>
		public CmdEnableTemp(bool enable)
            : base(true)
		{
			int myenable = enable ? 1 : 0;
			byte[] cmdArray = FromStringToByteArray(string.Format(TempCommandConstants.CMD_SET_ENABLE, myenable.ToString()));
			Append(cmdArray);
		}
	}

    //Return the status of the PWM output
    class CmdGetEnableStatus : CTempCommand
    {
        public CmdGetEnableStatus()
            : base(true)
        {
            byte[] cmdArray = FromStringToByteArray(string.Format(TempCommandConstants.CMD_GET_ENABLE));
            Append(cmdArray);
        }

        public override void ParseReply(MileVia.MultiPortDevice.CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            // Parsing runs only for a reply that came through a TemperatureInterface; otherwise
            // heaterEnabled stays false.
            if (strReply != null && device as TemperatureInterface != null)
            {
                // Expected shape: words[1] is the status, words[2] is "GET_ENABLE" and words[3] is
                // the value. Shorter replies or a different keyword leave the field unchanged.
                string[] words = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length >= 4)
                    {
                        if (TempCommandConstants.PARSE_GET_ENABLE == words[2])
                        {
                            // Any nonzero integer counts as enabled. A non-integer raises
                            // FormatException, which is caught below and leaves the field false.
                            // Only FormatException is caught, so a number outside the int range
                            // throws OverflowException to the caller.
                            int n = int.Parse(words[3]);
                            if (n == 0)
                            {
                                m_heaterEnabled = false;
                            }
                            else
                            {
                                m_heaterEnabled = true;
                            }
                        }
                    }
                }
                catch (FormatException)
                { } //Ignore the malformed string.
            }
        }

        #region Enable Status Property Accessors

        /// <summary>
        /// False until a matching GET_ENABLE reply sets it. Each call in TemperatureInterface
        /// creates a new command, so no value carries over between requests.
        /// </summary>
        private bool m_heaterEnabled;

        internal bool heaterEnabled
        {
            get
            {
                return m_heaterEnabled;
            }
        }

        #endregion Enable Status Property Accessors
    }

    //Set the temperature setpoint
    class CmdSetTemperatureSetpoint : CTempCommand
    {
        /// <summary>
        /// For a setpoint of 37.5 the appended bytes spell "SET_TEMP_SETPOINT 37.5\r". This command
        /// does no reply parsing beyond the base status.
        /// </summary>
        public CmdSetTemperatureSetpoint(float setpoint)
            : base(true)
        {
            // float.ToString uses the invariant culture, so the decimal separator does not depend
            // on the machine's locale.
            byte[] cmdArray = FromStringToByteArray(string.Format(TempCommandConstants.CMD_SET_TEMP_SETPOINT, setpoint.ToString(CultureInfo.InvariantCulture)));
            Append(cmdArray);
        }
    }

    //return the temperate setpoint
    class CmdGetTemperatureSetpoint : CTempCommand
    {
        public CmdGetTemperatureSetpoint()
            : base(true)
        {
            byte[] cmdArray = FromStringToByteArray(string.Format(TempCommandConstants.CMD_GET_TEMP_SETPOINT));
            Append(cmdArray);
        }

        public override void ParseReply(MileVia.MultiPortDevice.CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as TemperatureInterface != null)
            {
                string[] words = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length >= 4)
                    {
                        // Only a reply echoing GET_TEMP_SETPOINT in the third word updates
                        // m_setPoint; otherwise it keeps a new object's default of 0.
                        if (TempCommandConstants.PARSE_GET_TEMP_SETPOINT == words[2])
                        {
                            // float.Parse uses the invariant culture; on a failure the setpoint
                            // stays 0.
                            m_setPoint = float.Parse(words[3], CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (FormatException)
                { } //Ignore the malformed string.
            }
        }

        #region Setpoint Property Accessors

        private float m_setPoint;

        internal float setPoint
        {
            get
            {
                return m_setPoint;
            }
        }

        #endregion Setpoint Property Accessors
    }

    //Return the temperature
    class CmdReadTemperature : CTempCommand
    {
        public CmdReadTemperature()
			: base(true)
		{
            // TemperatureInterface.GetTemperature does not send this query; it returns the value
            // taken from the RD stream instead.
            byte[] cmdArray = FromStringToByteArray(string.Format(TempCommandConstants.CMD_GET_TEMP));
			Append(cmdArray);
		}

        public override void ParseReply(MileVia.MultiPortDevice.CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as TemperatureInterface != null)
            {
                string[] words = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length >= 4)
                    {
                        // Matches the GET_TEMP keyword, and the fourth word is the temperature
                        // value.
                        if (TempCommandConstants.PARSE_GET_TEMP == words[2])
                        {
                            // The value is parsed with the invariant culture; on a failure it stays
                            // 0.
                            m_tempValue = float.Parse(words[3], CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (FormatException)
                { } //Ignore the malformed string.
            }
        }

        #region Read Temperature Property Accessors

        private float m_tempValue;

        internal float tempValue
        {
            get
            {
                return m_tempValue;
            }
        }

        #endregion Read Temperature Property Accessors
    }

    //Read the thermistor
    class CmdReadThermistor : CTempCommand
    {
        public CmdReadThermistor()
			: base(true)
		{
            // Sends READ_THERMISTOR, whose reply's fourth word is read as an integer.
            byte[] cmdArray = FromStringToByteArray(string.Format(TempCommandConstants.CMD_READ_THERMISTOR));
			Append(cmdArray);
		}

        public override void ParseReply(MileVia.MultiPortDevice.CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as TemperatureInterface != null)
            {
                string[] words = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length >= 4)
                    {
                        if (TempCommandConstants.PARSE_READ_THERMISTOR == words[2])
                        {
                            // int.Parse rejects a value with a decimal point with a
                            // FormatException, which is caught below, and the field stays 0.
                            m_thermistorValue = int.Parse(words[3]);
                        }
                    }
                }
                catch (FormatException)
                { } //Ignore the malformed string.
            }
        }

        #region Read Thermistor Property Accessors

        /// <summary>
        /// Holds 0 until a matching reply is parsed.
        /// </summary>
        private int m_thermistorValue;
        
        internal int thermistorValue
        {
            get
            {
                return m_thermistorValue;
            }
        }

        #endregion Read Thermistor Property Accessors
    }
}
