/*
 * Defines the text command set for the DAIO device (ID 101): power strip, door lock, light enable
 * and power level, single IO bits, and the door state. Each command class formats its string,
 * converts it to bytes and appends them to an empty synchronous CDAIOCommand. The two queries
 * override ParseReply: the shared base sets Status first, then a value word is read from replies
 * that echo the expected keyword, and only when the reply came through a DAIOInterface.
 */
using System;
using System.Globalization;
using System.Text;
using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;

namespace IVISDevices
{
    /// <summary>
    /// The device ID, name and pipe names feed the DAIO device's base class. Each CMD_ string takes
    /// comma-separated arguments after its keyword and ends in a carriage return.
    /// </summary>
    class DAIOCommandConstants
    {
        internal const int DEVICE_ID = 101;
        internal const string DEVICE_NAME = "DAIO";
        internal const string NAMED_PIPE_IN_PORT = "DAIO_in_pipe";
        internal const string NAMED_PIPE_EV_PORT = "DAIO_ev_pipe";
        internal const string NAMED_PIPE_RD_PORT = "DAIO_rd_pipe";
		
        internal static string CMD_SET_BIT = "SET_BIT {0},{1}\r";
        internal static string CMD_GET_BIT = "GET_BIT {0}\r";
        internal static string PARSE_GET_BIT = "GET_BIT";

        internal static string CMD_SET_PWR_STRIP_EN = "SET_PWR_STRIP_EN {0}\r";
        internal static string CMD_SET_LIGHT_EN = "SET_LIGHT_ENABLE {0},{1}\r";
        internal static string CMD_SET_DOOR_LOCK_EN = "SET_DOOR_LOCK_EN {0}\r";
        internal static string CMD_SET_LIGHT_PWR_LVL = "SET_LIGHT_PWR_LEVEL {0},{1},{2}\r";

        internal static string CMD_GET_DOOR_STATUS = "GET_DOOR_STATUS\r";
        internal static string PARSE_GET_DOOR_STATUS = "GET_DOOR_STATUS";
    }

    /// <summary>
    /// Base Class for DAIO Commands
    /// </summary>
    /// 
    class CDAIOCommand : CCommand
    {
        public CDAIOCommand(ref byte[] Addition, bool bSynchronous)
            : base(ref Addition, bSynchronous)
        {
        }

        protected CDAIOCommand(bool bSynchronous)
            : base(bSynchronous)
        {
        }

        /// <summary>
        /// Unlike the temperature version, any non-null parameter array, even an empty one, goes
        /// through AppendFormat. A format with placeholders and no arguments therefore throws
        /// FormatException, while a string without braces passes through unchanged.
        /// </summary>
        public static CCommand CreateCommand(string strFormat, bool bSynchronous, params object[] parameters)
        {
            string strCommand;
            if (parameters != null)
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
            return new CDAIOCommand(ref cmdArray, bSynchronous);
        }
    }

    ///<summary>Class for CmdPowerStripEnable command</summary>
    /// 
    ///<remarks>The command to switch the power strip<remarks>
    class CmdPowerStripEnable : CDAIOCommand
    {
        public CmdPowerStripEnable(bool onOff)
            : base(true)
        {
            // True sends "SET_PWR_STRIP_EN 1\r" and false sends "SET_PWR_STRIP_EN 0\r".
            int power = onOff ? 1 : 0;
            byte[] cmdArray = FromStringToByteArray(string.Format(DAIOCommandConstants.CMD_SET_PWR_STRIP_EN, power.ToString()));
            Append(cmdArray);
        }
    }

    ///<summary>Class for CmdDoorLockEnable command</summary>
    /// 
    ///<remarks>The command to switch the door lock<remarks>
    class CmdDoorLockEnable : CDAIOCommand
    {
        public CmdDoorLockEnable(bool onOff)
            : base(true)
        {
            // Uses the same 1/0 encoding as the power strip, so true sends "SET_DOOR_LOCK_EN 1\r".
            int power = onOff ? 1 : 0;
            byte[] cmdArray = FromStringToByteArray(string.Format(DAIOCommandConstants.CMD_SET_DOOR_LOCK_EN, power.ToString()));
            Append(cmdArray);
        }
    }

    ///<summary>Class for CmdSetLightPwr command</summary>
    /// 
    ///<remarks>The command to set the lights power level<remarks>
    class CmdSetLightPwr : CDAIOCommand
    {
        /// <summary>
        /// Takes three comma-separated arguments in order: dac, level and calibration flag. For
        /// example, dac 2, level 0.5 and calibrated true give "SET_LIGHT_PWR_LEVEL 2,0.5,1\r".
        /// </summary>
        public CmdSetLightPwr(int dac, float powerLevel, bool calibrated)
            : base(true)
        {
            int calibration = calibrated ? 1 : 0;
            // powerLevel uses the invariant culture's decimal separator.
            byte[] cmdArray = FromStringToByteArray(string.Format(DAIOCommandConstants.CMD_SET_LIGHT_PWR_LVL, dac.ToString(), powerLevel.ToString(CultureInfo.InvariantCulture), calibration.ToString()));
            Append(cmdArray);
        }
    }

    ///<summary>Class for CmdSetLightEnable command</summary>
    /// 
    ///<remarks>The command to switch a light<remarks>
    class CmdSetLightEnable : CDAIOCommand
    {
        public CmdSetLightEnable(int led, bool onOff)
            : base(true)
        {
            int power = onOff ? 1 : 0;
            // Switching led 3 on sends "SET_LIGHT_ENABLE 3,1\r".
            byte[] cmdArray = FromStringToByteArray(string.Format(DAIOCommandConstants.CMD_SET_LIGHT_EN, led.ToString(), power.ToString()));
            Append(cmdArray);
        }
    }

    ///<summary>Class for the CmdGetDoorStatus command</summary>
    /// 
    ///<remarks>Read the status of the Door<remarks>
    class CmdGetDoorStatus : CDAIOCommand
    {
        public CmdGetDoorStatus()
            : base(true)
        {
            byte[] cmdArray = FromStringToByteArray(string.Format(DAIOCommandConstants.CMD_GET_DOOR_STATUS));
            Append(cmdArray);
        }

        public override void ParseReply(MileVia.MultiPortDevice.CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as DAIOInterface != null)
            {
                // Expects words[2] to be "GET_DOOR_STATUS" and the door value in words[3]. With
                // fewer than four words, doorClosed stays false.
                string[] words = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length >= 4)
                    {
                        if (DAIOCommandConstants.PARSE_GET_DOOR_STATUS == words[2])
                        {
                            // Int32.Parse rejects a fractional value with a FormatException, which
                            // is caught below. The integer is held as a float only for the zero
                            // test: 0 means closed and any other integer means open.
                            float fx = Int32.Parse(words[3]);
                            if (fx == 0)
                            {
                                m_doorClosed = true;
                            }
                            else
                            {
                                m_doorClosed = false;
                            }
                        }
                    }
                }
                catch (FormatException)
                { } //Ignore the malformed string.
            }
        }

        #region Door Status Property Accessors

        /// <summary>
        /// False by default, so an unparsed reply reads as open.
        /// </summary>
        private bool m_doorClosed;

        internal bool doorClosed
        {
            get
            {
                return m_doorClosed;
            }
        }

        #endregion Door Status Property Accessors
    }

    ///<summary>Class for CmdSetIO command</summary>
    /// 
    ///<remarks>The command to set IO bit<remarks>
    class CmdSetIO : CDAIOCommand
    {
        public CmdSetIO(byte bit, int stateVal)
            : base(true)
        {
            // The bit number and state are sent as given, so bit 3 with state 1 gives "SET_BIT
            // 3,1\r".
            byte[] cmdArray = FromStringToByteArray(string.Format(DAIOCommandConstants.CMD_SET_BIT, bit.ToString(), stateVal.ToString()));
            Append(cmdArray);
        }
    }

    ///<summary>Class for CmdGetIO command</summary>
    /// 
    ///<remarks>The command to get IO bit<remarks>
    class CmdGetIO : CDAIOCommand
    {
        public CmdGetIO(byte IONumber)
            : base(true)
        {
            byte[] cmdArray = FromStringToByteArray(string.Format(DAIOCommandConstants.CMD_GET_BIT, IONumber.ToString()));
            Append(cmdArray);
        }

        public override void ParseReply(MileVia.MultiPortDevice.CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as DAIOInterface != null)
            {
                //Example reply="DIAO.GET_BIT: 0000000 GET_BIT 3 0"
                string[] words = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // For the example reply the words are "DIAO.GET_BIT:", "0000000", "GET_BIT",
                    // "3" and "0". These are the status, keyword, echoed bit number and state,
                    // which is why five words are needed and the state is words[4].
                    if (words.Length >= 5)
                    {
                        if (DAIOCommandConstants.PARSE_GET_BIT == words[2])
                        {
                            // float.Parse uses the current culture. A state of 0 sets State true
                            // and any other number sets it false.
                            float fx = float.Parse(words[4]);
                            if (0 == fx)
                            {
                                m_State = true;
                            }
                            else
                            {
                                m_State = false;
                            }
                        }
                    }
                }
                catch (FormatException)
                { } //Ignore the malformed string.
            }
        }

        #region IO State Property Accessors

        /// <summary>
        /// False until a matching reply is parsed, the same value a nonzero bit gives.
        /// </summary>
        private bool m_State;

        internal bool State
        {
            get
            {
                return m_State;
            }
        }

        #endregion IO State Property Accessors
    }
}
