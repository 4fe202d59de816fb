/*
 * Builds the text commands sent to an X-ray controller and reads the values in its replies.
 * XRayCommandConstants holds the device's identity, its pipe names and a format string for each
 * command, each ending in a carriage return. Each Cmd class formats its string in its constructor,
 * turns it into bytes with FromStringToByteArray and appends them to a synchronous CCommand. The
 * query classes override ParseReply, call the base class first, then split the reply and store one
 * field that an internal property exposes. A caller must construct the command, have it sent and
 * its reply passed to ParseReply, and only then read the property; before that it holds 0 or
 * false.
 */
using System;
using System.Globalization;
using System.Text;
using MileVia.MultiPortDevice;

namespace IVISDevices
{
    /// <summary>
    /// Shared by every command class here: CMD_ strings are String.Format patterns, and each PARSE_
    /// string must equal the third token of the matching reply.
    /// </summary>
    internal class XRayCommandConstants
    {
        /// <summary>
        /// IVIS device specific constants in identifying a device as an XRay device.
        /// </summary>
        internal const int DEVICE_ID = 104;
        /// <summary>
        /// These identity values are compile-time constants, so code that reads them gets the
        /// values fixed at build time.
        /// </summary>
        internal const String DEVICE_NAME = "XRay";
        internal const String NAMED_PIPE_IN_PORT = @"XRay_in_pipe";
        internal const String NAMED_PIPE_EV_PORT = @"XRay_ev_pipe";
        internal const String NAMED_PIPE_RD_PORT = @"XRay_rd_pipe";
    	
    	// General commands
        internal static String CMD_SET_VOLTAGE = "SET_VOLTAGE {0},{1}\r";
        /// <summary>
        /// Set formats take the value first and then a 0 or 1 calibration flag, as SET_VOLTAGE
        /// above does.
        /// </summary>
        internal static String CMD_SET_CURRENT = "SET_CURRENT {0},{1}\r";
        /// <summary>
        /// Get formats take only the calibration flag; the PARSE_ partner drops the trailing space,
        /// arguments and carriage return so it can be compared with one split token.
        /// </summary>
        internal static String CMD_GET_VOLTAGE = "GET_VOLTAGE {0}\r";
        internal static String PARSE_GET_VOLTAGE = "GET_VOLTAGE";
        internal static String CMD_GET_CURRENT = "GET_CURRENT {0}\r";
        internal static String PARSE_GET_CURRENT = "GET_CURRENT";
        internal static String CMD_GET_STATUS = "GET_STATUS\r";
        internal static String PARSE_GET_STATUS = "GET_STATUS";
        /// <summary>
        /// SET_ENABLE_XRAY has no PARSE_ partner, so its reply is handled only by the base class.
        /// </summary>
        internal static String CMD_ENABLE_XRAY = "SET_ENABLE_XRAY {0}\r";
        internal static String CMD_GET_FAN_STATUS = "GET_FAN_STATUS\r";
        internal static String PARSE_GET_FAN_STATUS = "GET_FAN_STATUS";
        internal static String CMD_GET_INTERLOCK_STATUS = "GET_INTERLOCK_STATUS\r";
        internal static String PARSE_GET_INTERLOCK_STATUS = "GET_INTERLOCK_STATUS";
        internal static String CMD_GET_KEY_STATUS = "GET_KEY_STATUS\r";
        internal static String PARSE_GET_KEY_STATUS = "GET_KEY_STATUS";

        /// <summary>
        /// The door, side door, back door, thermal and filter formats take no arguments and share
        /// one reply layout, with the state in the fourth token.
        /// </summary>
        internal static String CMD_GET_DOOR_STATUS = "GET_DOOR_STATUS\r";
        internal static String PARSE_GET_DOOR_STATUS = "GET_DOOR_STATUS";
        internal static String CMD_GET_SIDE_DOOR_STATUS = "GET_SIDE_DOOR_STATUS\r";
        internal static String PARSE_GET_SIDE_DOOR_STATUS = "GET_SIDE_DOOR_STATUS";
        internal static String CMD_GET_BACK_DOOR_STATUS = "GET_BACK_DOOR_STATUS\r";
        internal static String PARSE_GET_BACK_DOOR_STATUS = "GET_BACK_DOOR_STATUS";
        internal static String CMD_GET_THERMAL_SW_STATUS = "GET_THERMAL_SW_STATUS\r";
        internal static String PARSE_GET_THERMAL_SW_STATUS = "GET_THERMAL_SW_STATUS";
        internal static String CMD_GET_FILTER_SW_STATUS = "GET_FILTER_SW_STATUS\r";
        internal static String PARSE_GET_FILTER_SW_STATUS = "GET_FILTER_SW_STATUS";

        internal static String CMD_GET_DISARM_STATUS = "GET_DISARM_STATUS\r";
        internal static String PARSE_GET_DISARM_STATUS = "GET_DISARM_STATUS";

        /// <summary>
        /// The two calibration formats take a slope and an offset instead of a value and a flag.
        /// </summary>
        internal static String CMD_SET_VOLTAGE_CAL = "SET_VOLTAGE_CAL {0},{1}\r";
        internal static String CMD_SET_CURRENT_CAL = "SET_CURRENT_CAL {0},{1}\r";
        internal static String CMD_SET_SOLENOID = "SET_SOLENOID {0}\r";
    }

    /// <summary>
    /// Base of the X-ray commands; it adds no state of its own, only the constructors and a factory
    /// for commands without a dedicated class.
    /// </summary>
    internal class CXRayCommand : CCommand
    {
        /// <summary>
        /// Wraps a byte array the caller has already built.
        /// </summary>
        public CXRayCommand(ref byte[] Addition, bool bSynchronous)
            : base(ref Addition, bSynchronous)
        {
        }
        /// <summary>
        /// Starts an empty command that a subclass fills with Append in its own constructor.
        /// </summary>
        protected CXRayCommand(bool bSynchronous)
            : base(bSynchronous)
        { }
        /// <summary>
        /// Formats any pattern into a command, for example CreateCommand(CMD_GET_VOLTAGE, true, 1)
        /// gives "GET_VOLTAGE 1\r" as bytes.
        /// </summary>
        public static CCommand CreateCommand(String strFormat, bool bSynchronous, params Object[] parameters)
        {
            String strCommand;
            // A call with no extra arguments passes an empty array, not null, so it still takes
            // this branch; a pattern with a placeholder but no arguments then throws
            // FormatException.
            if (parameters != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat(strFormat, parameters);
                strCommand = sb.ToString();
            }
            else
            {
                // Reached only when null is passed explicitly; the pattern is sent as it is,
                // braces included.
                strCommand = strFormat;
            }
            byte[] Addition = CCommand.FromStringToByteArray(strCommand);
            return new CXRayCommand(ref Addition, bSynchronous);
        }
    }

    /// <summary>
    /// Sets the voltage; it has no ParseReply, so its reply goes only through the base class.
    /// </summary>
    internal class CmdSetVoltage : CXRayCommand
    {
        internal CmdSetVoltage(float value, Boolean calibrated)
            : base(true)
        {
            // The flag goes on the wire as the digit 1 or 0, never as True or False.
            Int32 calValue = (calibrated ? 1 : 0);
            // The value is formatted with the invariant culture, so a comma decimal separator is
            // never sent as an extra comma and seen as a separate field.
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_SET_VOLTAGE, value.ToString(CultureInfo.InvariantCulture), calValue.ToString()));
            base.Append(Addition);
       }
    }
    /// <summary>
    /// Sets the current in the same layout as CmdSetVoltage: the value, then the flag.
    /// </summary>
    internal class CmdSetCurrent : CXRayCommand
    {
        internal CmdSetCurrent(float value, Boolean calibrated)
            : base(true)
        {
            Int32 calValue = (calibrated ? 1 : 0);
            // The current is formatted in the invariant culture, as the voltage is, so the same
            // decimal separator rule applies.
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_SET_CURRENT, value.ToString(CultureInfo.InvariantCulture), calValue.ToString()));
            base.Append(Addition);
        }
    }
    /// <summary>
    /// Asks for the voltage and keeps it in m_voltage once the reply is parsed.
    /// </summary>
    internal class CmdGetVoltage : CXRayCommand
    {
        internal CmdGetVoltage(Boolean calibrated)
            : base(true)
        {
            Int32 calValue = (calibrated ? 1 : 0);
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_VOLTAGE, calValue.ToString()));
            base.Append(Addition);
        }
        /// <summary>
        /// Example: the reply "a b GET_VOLTAGE 1,120" splits into five tokens, the third is
        /// GET_VOLTAGE, so the fifth, 120, is stored; the fourth is not read.
        /// </summary>
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            // Replies that arrive for any other device type are passed to the base class only and
            // leave the field alone.
            if (strReply != null && device as XRayInterface != null)
            {
                // Both commas and spaces split the reply, and empty entries are dropped, so "1,
                // 120" and "1,120" yield the same tokens.
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // The length check comes first, so a short reply never indexes past the array
                    // and simply leaves the field unchanged.
                    if ((parms.Length >= 5) && (XRayCommandConstants.PARSE_GET_VOLTAGE == parms[2]))
                    {
                        // Only whole numbers parse; a token such as "12.5" throws FormatException,
                        // which is caught below, and the earlier voltage stays.
                        m_voltage = int.Parse(parms[4]);
                    }
                }
                catch (System.FormatException) { }
            }
        }
        /// <summary>
        /// Reads 0 until a matching reply has been parsed.
        /// </summary>
        internal Int32 xrayVoltage { get { return m_voltage; } }
        private Int32 m_voltage;
    }
    /// <summary>
    /// Asks for the current; parsing mirrors CmdGetVoltage, with the value also taken from the
    /// fifth token.
    /// </summary>
    internal class CmdGetCurrent : CXRayCommand
    {
        internal CmdGetCurrent(Boolean calibrated)
            : base(true)
        {
            Int32 calValue = (calibrated ? 1 : 0);
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_CURRENT, calValue.ToString()));
            base.Append(Addition);
        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 5) && (XRayCommandConstants.PARSE_GET_CURRENT == parms[2]))
                    {
                        // As with voltage, a non-integer token leaves the previous current in
                        // place.
                        m_current = int.Parse(parms[4]);
                    }
                }
                catch (System.FormatException) { }
            }
        }
        internal Int32 xrayCurrent { get { return m_current; } }
        private Int32 m_current;
    }

    /// <summary>
    /// Asks whether the X-ray source is on; the state is the fourth token of the reply.
    /// </summary>
    internal class CmdGetStatus : CXRayCommand
    {
        internal CmdGetStatus()
            : base(true)
        {
            // Format with no arguments returns the pattern unchanged, so this is the plain
            // "GET_STATUS\r".
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_STATUS));
            base.Append(Addition);
        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 4) && (XRayCommandConstants.PARSE_GET_STATUS == parms[2]))
                    {
                        // Only exactly 1 means on; a token of 2 or -1 gives false, and a token
                        // that is not a number keeps the earlier value.
                        if (int.Parse(parms[3]) == 1)
                            m_onOff = true;
                        else
                            m_onOff = false;
                    }
                }
                catch (System.FormatException) { }
            }
        }
        /// <summary>
        /// False until a matching reply has been parsed.
        /// </summary>
        internal Boolean xrayStatus { get { return m_onOff; } }
        private Boolean m_onOff;
    }

    /// <summary>
    /// Switches the source on or off by sending 1 or 0; there is no reply parsing.
    /// </summary>
    internal class CmdEnableXRay : CXRayCommand
    {
        internal CmdEnableXRay(Boolean enable)
            : base(true)
        {
            Int32 intEnable = (enable ? 1 : 0);
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_ENABLE_XRAY, intEnable.ToString()));
            base.Append(Addition);
        }
    }

    /// <summary>
    /// Reads the fan state with the same rule as CmdGetStatus: only the value 1 counts as true.
    /// </summary>
    internal class CmdGetFanStatus : CXRayCommand
    {
        internal CmdGetFanStatus()
            : base(true)
        {
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_FAN_STATUS));
            base.Append(Addition);
        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 4) && (XRayCommandConstants.PARSE_GET_FAN_STATUS == parms[2]))
                    {
                        // Example: a fourth token of 1 sets true, 0 or 2 sets false.
                        if (int.Parse(parms[3]) == 1)
                            m_status = true;
                        else
                            m_status = false;
                    }
                }
                catch (System.FormatException) { }
            }
        }
        internal Boolean fanStatus { get { return m_status; } }
        private Boolean m_status;
    }

    /// <summary>
    /// Reads the interlock state; unlike the status and fan queries, any positive number counts as
    /// true.
    /// </summary>
    internal class CmdGetInterlockStatus : CXRayCommand
    {
        internal CmdGetInterlockStatus()
            : base(true)
        {
           byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_INTERLOCK_STATUS));
           base.Append(Addition);

        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 4) && (XRayCommandConstants.PARSE_GET_INTERLOCK_STATUS == parms[2]))
                    {
                        // The field is cleared before parsing, so a matching reply with a
                        // malformed number leaves false rather than the earlier state.
                        m_interlockStatus = false;
                        // Example: a token of 2 gives true, 0 or -1 gives false.
                        if (int.Parse(parms[3]) > 0)
                            m_interlockStatus = true;
                    }
                }
                catch (System.FormatException) { }
            }
        }
        internal Boolean interlockStatus { get { return m_interlockStatus; } }
        private Boolean m_interlockStatus;
    }

    /// <summary>
    /// Reads the key state with the same clear-then-test rule as the interlock query.
    /// </summary>
    internal class CmdGetKeyStatus : CXRayCommand
    {
        internal CmdGetKeyStatus()
            : base(true)
        {
           byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_KEY_STATUS));
           base.Append(Addition);
        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 4) && (XRayCommandConstants.PARSE_GET_KEY_STATUS == parms[2]))
                    {
                        // Cleared first, so a bad number after a matching name reads as false.
                        m_keyStatus = false;
                        if (int.Parse(parms[3]) > 0)
                            m_keyStatus = true;
                     }
                }
                catch (System.FormatException) { }
            }
        }
        internal Boolean keyStatus { get { return m_keyStatus; } }
        private Boolean m_keyStatus;
    }
    
    /// <summary>
    /// Reads the door switch; any positive fourth token sets true.
    /// </summary>
    internal class CmdGetDoorSWStatus : CXRayCommand
    {
        internal CmdGetDoorSWStatus()
            : base(true)
        {
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_DOOR_STATUS));
            base.Append(Addition);
        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 4) && (XRayCommandConstants.PARSE_GET_DOOR_STATUS == parms[2]))
                    {
                        m_doorInterlockSw = false;
                        if (int.Parse(parms[3]) > 0)
                            m_doorInterlockSw = true;
                    }
                }
                catch (System.FormatException) { }
            }
        }
        internal Boolean doorInterlockSW { get { return m_doorInterlockSw; } }
        private Boolean m_doorInterlockSw;
    }
    /// <summary>
    /// Reads the side door switch under the same positive-means-true rule.
    /// </summary>
    internal class CmdGetSideDoorStatus : CXRayCommand
    {
        internal CmdGetSideDoorStatus()
            : base(true)
        {
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_SIDE_DOOR_STATUS));
            base.Append(Addition);
        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 4) && (XRayCommandConstants.PARSE_GET_SIDE_DOOR_STATUS == parms[2]))
                    {
                        m_sideInterlockSw = false;
                        if (int.Parse(parms[3]) > 0)
                            m_sideInterlockSw = true;
                    }
                }
                catch (System.FormatException) { }
            }
        }
        internal Boolean sideInterlockSW { get { return m_sideInterlockSw; } }
        private Boolean m_sideInterlockSw;
    }
    /// <summary>
    /// Reads the back door switch; the reply name must be GET_BACK_DOOR_STATUS or nothing changes.
    /// </summary>
    internal class CmdGetBackDoorStatus : CXRayCommand
    {
        internal CmdGetBackDoorStatus()
            : base(true)
        {
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_BACK_DOOR_STATUS));
            base.Append(Addition);
       }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 4) && (XRayCommandConstants.PARSE_GET_BACK_DOOR_STATUS == parms[2]))
                    {
                        m_backInterlockSw = false;
                        if (int.Parse(parms[3]) > 0)
                            m_backInterlockSw = true;
                    }
                }
                catch (System.FormatException) { }
            }
        }
        internal Boolean backInterlockSW { get { return m_backInterlockSw; } }
        private Boolean m_backInterlockSw;
    }
    /// <summary>
    /// Reads the thermal switch, reset to false before each matching parse.
    /// </summary>
    internal class CmdGetThermalSwStatus : CXRayCommand
    {
        internal CmdGetThermalSwStatus()
            : base(true)
        {
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_THERMAL_SW_STATUS));
            base.Append(Addition);
        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 4) && (XRayCommandConstants.PARSE_GET_THERMAL_SW_STATUS == parms[2]))
                    {
                        m_thermalInterlockSW = false;
                        if (int.Parse(parms[3]) > 0)
                            m_thermalInterlockSW = true;
                    }
                }
                catch (System.FormatException) { }
            }
        }
        internal Boolean thermalInterlockSW { get { return m_thermalInterlockSW; } }
        private Boolean m_thermalInterlockSW;
    }
    /// <summary>
    /// Reads the filter switch using the GET_FILTER_SW_STATUS reply name.
    /// </summary>
    internal class CmdGetFilterWheelStatus : CXRayCommand
    {
        internal CmdGetFilterWheelStatus()
            : base(true)
        {
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_FILTER_SW_STATUS));
            base.Append(Addition);
        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 4) && (XRayCommandConstants.PARSE_GET_FILTER_SW_STATUS == parms[2]))
                    {
                        m_filterWheelInterlockStatus = false;
                        if (int.Parse(parms[3]) > 0)
                            m_filterWheelInterlockStatus = true;
                    }
                }
                catch (System.FormatException) { }
            }
        }
        internal Boolean filterWheelInterlockSW { get { return m_filterWheelInterlockStatus; } }
        private Boolean m_filterWheelInterlockStatus;
    }
    /// <summary>
    /// Sends a voltage calibration pair; no reply parsing, so nothing is read back.
    /// </summary>
    internal class CmdSetVoltageCal : CXRayCommand
    {
        internal CmdSetVoltageCal(float slope, float offset)
            : base(true)
        {
            // Slope and offset are formatted in the invariant culture, so the device always
            // receives a decimal point, whatever the host is set to use.
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_SET_VOLTAGE_CAL, slope.ToString(CultureInfo.InvariantCulture), offset.ToString(CultureInfo.InvariantCulture)));
            base.Append(Addition);
        }
    }
    /// <summary>
    /// Current calibration uses the same invariant-culture formatting as the voltage pair, so 1.5
    /// is always sent as "1.5".
    /// </summary>
    internal class CmdSetCurrentCal : CXRayCommand
    {
        internal CmdSetCurrentCal(float slope, float offset)
            : base(true)
        {
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_SET_CURRENT_CAL, slope.ToString(CultureInfo.InvariantCulture), offset.ToString(CultureInfo.InvariantCulture)));
            base.Append(Addition);
        }
    }
    /// <summary>
    /// Drives the solenoid with 1 for true and 0 for false.
    /// </summary>
    internal class CmdSetSolenoid : CXRayCommand
    {
        internal CmdSetSolenoid(Boolean enable)
            : base(true)
        {
            Int32 intEnable = (enable ? 1 : 0);
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_SET_SOLENOID, intEnable.ToString()));
            base.Append(Addition);
        }
    }
    /// <summary>
    /// Reads the disarm state, a positive fourth token meaning disarmed.
    /// </summary>
    internal class CmdGetDisArmedStatus : CXRayCommand
    {
        internal CmdGetDisArmedStatus()
            : base(true)
        {
            byte[] Addition = CCommand.FromStringToByteArray(String.Format(XRayCommandConstants.CMD_GET_DISARM_STATUS));
            base.Append(Addition);

        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && device as XRayInterface != null)
            {
                String[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if ((parms.Length >= 4) && (XRayCommandConstants.PARSE_GET_DISARM_STATUS == parms[2]))
                    {
                        // Cleared before parsing, so a bad number in a matching reply reads as not
                        // disarmed.
                        m_isDisarmed = false;
                        if (int.Parse(parms[3]) > 0)
                            m_isDisarmed = true;
                    }
                }
                catch (System.FormatException) { }
            }
        }
        /// <summary>
        /// False until a matching reply has been parsed.
        /// </summary>
        internal Boolean IsDisArmed { get { return m_isDisarmed; } }
        private Boolean m_isDisarmed;
    }
}
