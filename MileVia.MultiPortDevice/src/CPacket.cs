namespace MileVia.MultiPortDevice
{
    /// <summary>Base for the class that has data transferred TO the MultiPort.
    /// The means for dispatching the data is through asynchronous calls
    /// to commands on the CMultiPortDevice.</summary>
    /// <remarks>This class in desgined specifically for transferring data to
    /// the MultiPort via TCP/IP. There are no provisions in the assumptions of
    /// this class for transferring when the communications interface is connection-
    /// oriented.</remarks>
    public class CPacket : CCommand
    {
    #region Constructors
    //=================CONSTRUCTORS=====================
        /// <summary>Constructor requiring command which will send this command to
        /// the MultiPort and the data that will be transferred by TCP/IP.</summary>
        /// <param name="cmd">The command to send the transferred data.</param>
        /// <param name="Addition">The data that will be appended to the command.</param>
        public CPacket(CCommand cmd, ref byte[] Addition)
            : base(ref Addition, false)
        {
            // The command is stored without a null check, so Command can return null.
            m_Command = cmd;

            // Sets the error code to 0 and both flags to false; the packet bytes are not examined.
            ReParse();
        }

        /// <summary>Constructor requiring command which will send this command to
        /// the MultiPort and the data that will be transferred by TCP/IP.</summary>
        /// <param name="cmd">The command to send the transferred data.</param>
        /// <param name="Addition">The data that will be appended to the command.</param>
        /// <param name="nLength">The number of bytes to copy from the buffer.</param>
        public CPacket(CCommand cmd, ref byte[] Addition, int nLength)
            : base(ref Addition, nLength, false)
        {
            m_Command = cmd;
        }

        /// <summary>Copy constructor.</summary>
        /// <param name="src">The source to copy from.</param>
        public CPacket(CPacket src)
            : base(src)
        {
            // The copy shares the same carrying command object as the source; the command itself
            // is not duplicated.
            m_Command = src.m_Command;
        }

        /// <summary>Destructor.</summary>
        ~CPacket()
        {
            // False tells the base Dispose that this call comes from finalization rather than from
            // an explicit Dispose call.
            Dispose(false);
        }

        /// <summary>Disposal of the resources for this object.</summary>
        /// <param name="bExplicit">Indicator that we are disposing
        /// explicitly (true) and not implicitly (from the destructor).</param>
        protected override void Dispose(bool bExplicit)
        {
            // The guard skips both steps once the disposed flag is set, so a later finalizer run
            // or a second Dispose call does nothing here.
            if (!m_bDisposed)
            {
                base.Dispose(bExplicit);

                // The carrying command is only dereferenced, never disposed, because this packet
                // does not own it.
                m_Command = null;
            }
        }

    #endregion // Constructors

    #region Public/Internal Properties
    //===========PUBLIC/INTERNAL PROPERTIES=============
        /// <summary>Property for determining if this packet is a reponse to a
        /// command (true) or the command itself (false).</summary>
        public bool IsReplyPacket
        {
            get { return m_bReplyPacket; }
            // Private setters mean that only code in this class, such as ReParse, can change these
            // fields.
            private set
            {
                m_bReplyPacket = value;
            }

        }

        /// <summary>Property for whether or not this packet is data received from
        /// the MultiPort as a result of calling for the MultiPort to perform a
        /// data command.</summary>
        public bool IsDataPacket
        {
            get { return m_bDataPacket; }
            private set
            {
                m_bDataPacket = value;
            }
        }

        /// <summary>Property for retreiving the error code received from the
        /// MultiPort as a result of sending it this packet or command by another
        /// means.</summary>
        public int ErrorCode
        {
            get { return m_nReplyErrorCode; }
            private set
            {
                m_nReplyErrorCode = value;
            }
        }

        /// <summary>Re-parse the data in this command in order to fill out any
        /// additional fields that needed to be parsed from the data.</summary>
        public void ReParse()
        {
            // ReParse resets these fields and reads no data.
            ErrorCode = 0;
            IsDataPacket = false;
            IsReplyPacket = false;
        }

        /// <summary>Property for retrieving the command that carries this packet.</summary>
        public CCommand Command
        {
            get { return m_Command; }
        }

    #endregion // Public/Internal Properties

    #region Data Members
    //================DATA MEMBERS======================
        /// <summary>True if this packet is a reply packet (came from the MultiPort),
        /// false if this packet is a command packet (going to the MultiPort.</summary>
        private bool m_bReplyPacket;
        /// <summary>Returns whether or not this packet is a response to a data command.</summary>
        private bool m_bDataPacket;
        /// <summary>
        /// Holds 0 after ReParse or when never set.
        /// </summary>
        private int m_nReplyErrorCode;
        /// <summary>The command that has been submitted to the network stream.</summary>
        private CCommand m_Command;
    #endregion // Data Members
    }
}
