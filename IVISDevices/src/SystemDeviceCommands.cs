/*
 * Builds the text commands for the system device and reads values from its replies, following the
 * same pattern as the motor commands. SystemCommandConstants holds the device identity, the pipe
 * names and the command templates. Each class fills a template, encodes it with
 * FromStringToByteArray and appends it, and every dedicated class passes true for synchronous.
 * CGetFirmwareVersion and CPeek split the reply on commas and spaces, check the keyword at token 2
 * and take token 4.
 */
using System;
using System.Globalization;
using System.Text;
using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;


namespace IVISDevices
{
    internal class SystemCommandConstants
    {
        // Device's attributes
        internal const Int32 DEVICE_ID = 99;
        internal const String DEVICE_NAME = "SystemDevice";
        /// <summary>
        /// Pipe names are built by constant concatenation, so this one is "SystemDevice_in_pipe".
        /// </summary>
        internal const String NAMED_PIPE_IN_PORT = DEVICE_NAME + "_in_pipe";
        internal const String NAMED_PIPE_EV_PORT = DEVICE_NAME + "_ev_pipe";
        internal const String NAMED_PIPE_RD_PORT = DEVICE_NAME + "_rd_pipe";

        // Commands
        internal const String CMD_GET_FIRMWARE_VERSION = "IDN?\r";
        internal const String PARSE_GET_FIRMWARE_VERSION = "IDN?";
        internal const String CMD_EXIT = "EXIT";
        internal const String CMD_PEEK = "PEEK {0}\r";
        internal const String PARSE_PEEK = "PEEK";
        internal const String CMD_POKE = "POKE {0},{1}\r";
        internal const String CMD_WRITE_DAC = "WRITE_DAC {0},{1},{2},{3}\r";
        internal const String CMD_READ_ADC = "READ_ADC {0},{1}\r";
        internal const String PARSE_READ_ADC = "READ_ADC";
    }

    internal class CSystemDeviceComand : CCommand
    {
        public CSystemDeviceComand(ref Byte[] Addition, Boolean bSynchronous) : base(ref Addition, bSynchronous) { }
        protected CSystemDeviceComand(Boolean bSynchronous) : base(bSynchronous) { }
        /// <summary>
        /// Helper method which can create any command from a formatted string.
        /// </summary>
        /// <param name="strFormat">String format expression ("{0} {1} {2}...")</param>
        /// <param name="parameters">Set of parameters. Can be null.</param>
        /// <returns></returns>
        public static CCommand CreateCommand(
                        String strFormat,
                        Boolean bSynchronous,
                        params Object[] parameters)
        {
            string strCommandLine;

            // A call with no extra arguments gets an empty params array, not null, so a
            // placeholder in the template then throws FormatException; only an explicit null sends
            // the template verbatim.
            if (parameters != null)
            {
                StringBuilder sbCommandLine = new StringBuilder();
                sbCommandLine.AppendFormat(strFormat, parameters);
                strCommandLine = sbCommandLine.ToString();
            }
            else
            {
                strCommandLine = strFormat;
            }
            Byte[] Additioninfo = CCommand.FromStringToByteArray(strCommandLine);
            return new CSystemDeviceComand(ref Additioninfo, bSynchronous);
        }
    }

    internal class CmdExit : CCommand
    {
        public CmdExit()
            : base(true)
        {
            // Appends the carriage return that CMD_EXIT lacks, giving "EXIT\r".
            Byte[] Additioninfo = CCommand.FromStringToByteArray(
                String.Format("{0}\r", SystemCommandConstants.CMD_EXIT));
            base.Append(Additioninfo);
        }
    }

    internal class CGetFirmwareVersion : CCommand
    {
        private string m_version;
        public CGetFirmwareVersion()
            : base(true)
        {
            // The template has no placeholders, so String.Format returns "IDN?\r" unchanged.
            Byte[] Additioninfo = CCommand.FromStringToByteArray(
                String.Format(SystemCommandConstants.CMD_GET_FIRMWARE_VERSION));
            base.Append(Additioninfo);
        }
        public override void ParseReply(CDebugTracerDevice device, String strReply)
        {
            base.ParseReply(device, strReply);
            // The cast throws InvalidCastException when device is a non-null object of another
            // type, and the FormatException handler does not catch it. A null device passes the
            // cast and skips parsing.
            if (strReply != null && (SystemDevice)device != null)
            {
                String[] tokens = strReply.Split(
                    new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // Splitting on commas and spaces means only the fifth token is kept as the
                    // version; m_version stays null until a matching reply arrives.
                    if (tokens.Length >= 5 && SystemCommandConstants.PARSE_GET_FIRMWARE_VERSION == tokens[2])
                    {
                        m_version = tokens[4];
                    }
                }
                catch (FormatException) { }
            }
        }

        internal String FirmwareVersionStr
        { get { return m_version; } }
    }

    internal class CPeek : CCommand
    {
        private int m_peekValue;
        /// <summary>
        /// Reads the value at an address: an address of 16 sends "PEEK 16\r", and PeekValue stays 0
        /// until a reply with PEEK as token 2 is parsed.
        /// </summary>
        public CPeek(int address)
            : base(true)
        {
            Byte[] Additioninfo = CCommand.FromStringToByteArray(
                String.Format(SystemCommandConstants.CMD_PEEK, address.ToString()));
            base.Append(Additioninfo);
        }
        public override void ParseReply(CDebugTracerDevice device, String strReply)
        {
            base.ParseReply(device, strReply);
            if (strReply != null && (SystemDevice)device != null)
            {
                String[] tokens = strReply.Split(
                    new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (tokens.Length >= 5 && SystemCommandConstants.PARSE_PEEK == tokens[2])
                    {
                        // Int32.Parse takes only a plain decimal integer here, so a hexadecimal or
                        // fractional token is dropped by the catch and the value stays as it was.
                        m_peekValue = Int32.Parse(tokens[4]);
                    }
                }
                catch (FormatException) { }
            }
        }

        internal int PeekValue
        { get { return m_peekValue; } }
    }
    internal class CPoke : CCommand
    {
        /// <summary>
        /// The values (16, 255) send "POKE 16,255\r"; no reply is parsed.
        /// </summary>
        public CPoke(int address, int value)
            : base(true)
        {
            Byte[] Additioninfo = CCommand.FromStringToByteArray(
                String.Format(SystemCommandConstants.CMD_POKE, address.ToString(), value.ToString()));
            base.Append(Additioninfo);
        }
    }

    internal class CWriteDAC : CCommand
    {
        /// <summary>
        /// The value is written with the invariant culture, so it always uses a decimal point, and
        /// calibrated becomes 1 or 0: (0, 2, 1.5f, true) sends "WRITE_DAC 0,2,1.5,1\r".
        /// </summary>
        public CWriteDAC(int dacNum, int dacChannel, float value, bool calibrated)
            : base(true)
        {
            int calValue = calibrated ? 1 : 0;
            Byte[] Additioninfo = CCommand.FromStringToByteArray(
                String.Format(SystemCommandConstants.CMD_WRITE_DAC, dacNum.ToString(), dacChannel.ToString(), value.ToString(CultureInfo.InvariantCulture), calValue.ToString()));
            base.Append(Additioninfo);
        }
    }
}
