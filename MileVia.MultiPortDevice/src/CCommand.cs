using System;
using System.Text;
using System.Threading;

namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// One command for a device: the bytes sent on the IN port and the reply that completes it.
    /// A reply completes the command once it is both marked completed (IsCompleted) and stored
    /// (ReplyString); only then does WaitForCompletion return, so a waiting caller sees the
    /// parsed and stored reply.
    /// </summary>
    public class CCommand : IDisposable
    {
        protected bool m_bDisposed;

        private byte[] m_aCommand = new byte[0];
        private readonly bool m_bSynchronous;
        private bool m_bCompleted;
        private bool m_bReplyStored;
        private string m_strReply = "";
        private int m_nReadTimeout = 5000;
        private bool m_bDisconnectOnTimeout;
        private bool m_bHasReply = true;
        private readonly object m_crCompletion = new object();

        #region Construction and Destruction

        /// <summary>
        /// Copies all of Addition.
        /// </summary>
        public CCommand(ref byte[] Addition, bool bSynchronous)
            : this(ref Addition, (null != Addition) ? Addition.Length : 0, bSynchronous)
        {
        }

        /// <summary>
        /// Copies the first nLength bytes of Addition, because read buffers are reused.
        /// </summary>
        public CCommand(ref byte[] Addition, int nLength, bool bSynchronous)
        {
            m_bSynchronous = bSynchronous;
            Append(Addition, nLength);
        }

        /// <summary>
        /// Copies the bytes and settings of src, not its reply.
        /// </summary>
        public CCommand(CCommand src)
        {
            m_bSynchronous = src.m_bSynchronous;
            m_nReadTimeout = src.m_nReadTimeout;
            m_bDisconnectOnTimeout = src.m_bDisconnectOnTimeout;
            m_bHasReply = src.m_bHasReply;
            Append(src.m_aCommand);
        }

        protected CCommand(bool bSynchronous)
        {
            m_bSynchronous = bSynchronous;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool bExplicit)
        {
            m_bDisposed = true;
        }

        #endregion

        #region Command bytes

        public static byte[] FromStringToByteArray(string strCommand)
        {
            return Encoding.ASCII.GetBytes(strCommand);
        }

        public void Append(byte[] aAddition)
        {
            Append(aAddition, (null != aAddition) ? aAddition.Length : 0);
        }

        public void Append(byte[] aAddition, int nLength)
        {
            if ((null != aAddition) && (0 < nLength))
            {
                nLength = Math.Min(nLength, aAddition.Length);
                byte[] aCommand = new byte[m_aCommand.Length + nLength];
                Array.Copy(m_aCommand, aCommand, m_aCommand.Length);
                Array.Copy(aAddition, 0, aCommand, m_aCommand.Length, nLength);
                m_aCommand = aCommand;
            }
        }

        /// <summary>
        /// Empties the command bytes.
        /// </summary>
        public void Reset()
        {
            m_aCommand = new byte[0];
        }

        public byte[] CommandBytes
        {
            get { return m_aCommand; }
        }

        public int CommandLength
        {
            get { return m_aCommand.Length; }
        }

        #endregion

        #region Reply

        /// <summary>
        /// Parses a reply line; the base command takes any reply as it is.
        /// </summary>
        public virtual void ParseReply(CDebugTracerDevice device, string strReply)
        {
        }

        /// <summary>
        /// Parses a reply packet of the serial path and stores it, without its line end, as
        /// ReplyString.
        /// </summary>
        public virtual void ParseReply(CDebugTracerDevice device, byte[] aReply)
        {
            string strReply = Encoding.ASCII.GetString(aReply).TrimEnd('\r', '\n');
            ParseReply(device, strReply);
            ReplyString = strReply;
        }

        public bool IsCompleted
        {
            get { return m_bCompleted; }
            set
            {
                lock (m_crCompletion)
                {
                    m_bCompleted = value;
                    Monitor.PulseAll(m_crCompletion);
                }
            }
        }

        public string ReplyString
        {
            get { return m_strReply; }
            set
            {
                lock (m_crCompletion)
                {
                    m_strReply = value;
                    m_bReplyStored = true;
                    Monitor.PulseAll(m_crCompletion);
                }
            }
        }

        /// <summary>
        /// Waits until the reply is completed and stored, at most ReadTimeout milliseconds (-1
        /// waits without limit). Returns false on timeout.
        /// </summary>
        public bool WaitForCompletion()
        {
            lock (m_crCompletion)
            {
                int nStart = Environment.TickCount;
                while (!(m_bCompleted && m_bReplyStored))
                {
                    int nWait = Timeout.Infinite;
                    if (0 <= m_nReadTimeout)
                    {
                        nWait = m_nReadTimeout - (Environment.TickCount - nStart);
                        if (0 >= nWait)
                        {
                            return false;
                        }
                    }
                    Monitor.Wait(m_crCompletion, nWait);
                }
                return true;
            }
        }

        #endregion

        #region Properties

        public bool IsSynchronous
        {
            get { return m_bSynchronous; }
        }

        /// <summary>
        /// Milliseconds to wait for the reply.
        /// </summary>
        public int ReadTimeout
        {
            get { return m_nReadTimeout; }
            set { m_nReadTimeout = value; }
        }

        public bool DisconnectOnTimeout
        {
            get { return m_bDisconnectOnTimeout; }
            set { m_bDisconnectOnTimeout = value; }
        }

        /// <summary>
        /// False for a command the device does not answer.
        /// </summary>
        public bool HasReply
        {
            get { return m_bHasReply; }
            set { m_bHasReply = value; }
        }

        #endregion
    }
}
