/*
 * Extends the library command type with a hardware status, a status text and an error message that
 * ParseReply fills from a device's text reply, and exposes the command bytes as an ASCII string.
 * The constructors only forward to the base class. The temperature and DAIO command classes derive
 * from this type, call this ParseReply first, and then read their own value from the same reply.
 */
using System;
using MileVia.MultiPortDevice;

namespace IVISDevices
{
    /// <summary>
    /// Description of CCommand.
    /// </summary>
    /// 

    public class CCommand : MileVia.MultiPortDevice.CCommand
    {
        /// <summary>
        /// Starts at success and is overwritten from the reply's second word. It stays unchanged
        /// when the reply is non-null but the device is null.
        /// </summary>
        public EnumHardwareStatus Status = EnumHardwareStatus.success;
        /// <summary>
        /// Keeps "Success" unless a non-success status is parsed. For a status value not listed
        /// below and no braced text, it also keeps its prior value.
        /// </summary>
        public string StatusString = "Success";
        public string ErrorMessage = string.Empty;

        public CCommand(ref byte[] Addition, bool bSynchronous)
            : base(ref Addition, bSynchronous)
        {
        }

        public CCommand(ref byte[] Addition, int nLength, bool bSynchronous)
            : base(ref Addition, nLength, bSynchronous)
        {
        }

        public CCommand(CCommand src) : base(src)
        {
        }

        protected CCommand(bool bSynchronous) : base(bSynchronous)
        {
        }

        public override void ParseReply(CDebugTracerDevice device, string strReply)      
        {
            base.ParseReply(device, strReply);
            if (strReply == null)
            {
                this.Status = EnumHardwareStatus.failure;
                // A null reply means none arrived, so Status becomes failure. The message carries
                // only the command text.
                this.ErrorMessage = string.Format("No reply received for Command \"{1}\".\n", StatusString, CommandString);
            }
            else if (device != null)
            {
                // Commas and spaces both split, and empty entries are dropped, so "A, 3 X" gives
                // A, 3, X and the status is always the second token.
                string[] words = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length >= 2)
                {
                    // Int32.Parse is not guarded here, so a non-numeric second word throws
                    // FormatException out of ParseReply. The number is cast directly to the enum.
                    Status = (EnumHardwareStatus)Int32.Parse(words[1]);

                    if (Status != EnumHardwareStatus.success)
                    {
                        int startIndex, substrLength;
                        // Text between braces, when present, overrides the fixed names below. For
                        // "R 2 {Oops}" the '{' is at 4, so startIndex is 5; the '}' at 9 gives
                        // length 4 and StatusString "Oops". Without a '{', IndexOf returns -1 and
                        // startIndex is 0, which fails the test. A single character between the
                        // braces also fails it.
                        startIndex = 1 + strReply.IndexOf('{');
                        substrLength = (strReply.IndexOf('}') - startIndex);
                        if (startIndex > 0 && substrLength > 1)
                        {
                            StatusString = strReply.Substring(startIndex, substrLength);
                        }
                        else if (EnumHardwareStatus.failure == Status)
                        {
                            StatusString = "Failure";
                        }
                        else if (EnumHardwareStatus.notImplemented == Status)
                        {
                            StatusString = "Not Implemented";
                        }
                        else if (EnumHardwareStatus.invalidCommand == Status)
                        {
                            StatusString = "Invalid Command";
                        }
                        else if (EnumHardwareStatus.invalidParameter == Status)
                        {
                            StatusString = "Invalid Parameter";
                        }
                        else if (EnumHardwareStatus.invalidProperty == Status)
                        {
                            StatusString = "Invalid Property";
                        }
                        else if (EnumHardwareStatus.notHomed == Status)
                        {
                            StatusString = "Not Homed";
                        }
                        else if (EnumHardwareStatus.busy == Status)
                        {
                            StatusString = "Busy";
                        }
                        else if (EnumHardwareStatus.outOfRange == Status)
                        {
                            StatusString = "Out of range.";
                        }

                        // Built for every non-success status, after StatusString has been chosen.
                        ErrorMessage = string.Format("\"{0}\" error indicated in reply for Command \"{1}\".\n",
                            StatusString, CommandString);
                    }
                }
            }
        }

        public void ThrowExceptionIfReplyError()
        {
        }

        public string CommandString
        {
            get
            {
                // Decodes the base class's CommandBytes as ASCII, so any byte above 127 comes out
                // as '?'.
                return System.Text.Encoding.ASCII.GetString(CommandBytes);
            }
        }
    }
}
