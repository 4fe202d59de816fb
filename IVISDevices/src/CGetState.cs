using System;
using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;

namespace IVISDevices
{
    /// <summary>
    /// This class provides the motor "get state" command. It sets
    /// m_state to the motor state read from the reply.
    /// </summary>
    class CGetState : IVISDevices.CCommand
    {
        /// <summary>
        /// Stays 0 until a matching reply is parsed, and keeps its previous value when a reply does
        /// not match or does not parse.
        /// </summary>
        private int m_state;

        /// <summary>
        /// motorNum is inserted as decimal text into the CMD_GET_STATE format.
        /// </summary>
        public CGetState(int motorNum)
            : base(true)
        {
            string strCommand = string.Format(MotorCommandConstants.CMD_GET_STATE, motorNum.ToString());
            byte[] command = CCommand.FromStringToByteArray(strCommand);

            Append(command);
        }

        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);

            if (strReply != null && device as IVISDevices.MotorInterface != null)
            {
                // Commas and spaces both split fields, and empty entries are dropped, so "a, b"
                // gives two fields rather than three.
                string[] parts = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // A non-numeric state field throws FormatException, which is swallowed here, so
                // the earlier state is kept.
                try
                {
                    // Replies with fewer than five fields are ignored and leave m_state unchanged.
                    if (parts.Length >= 5)
                    {
                        // Third item in reply string should be the command string:
                        if (MotorCommandConstants.PARSE_GET_STATE == parts[2])
                        {
                            // Fifth item in reply string should be motor state
                            m_state = int.Parse(parts[4]);
                        }
                    }
                }
                catch (System.FormatException)
                {
                }
            }
        }

        /// <summary>
        /// Gets the motor state.
        /// </summary>
        internal int getState
        {
            get { return m_state; }
        }
    }
}
