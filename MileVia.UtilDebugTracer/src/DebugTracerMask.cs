namespace MileVia.UtilDebugTracer
{
    /// <summary>
    /// Two bit sets over the numbered trace categories: Log bits send a message to the log file,
    /// Show bits to the display window. A message reaches a target when its mask shares a bit
    /// with the master mask's set for that target.
    /// </summary>
    public class DebugTracerMask
    {
        private uint m_nLogBits;
        private uint m_nShowBits;

        // Number of data bytes dumped by TraceMessage
        private int m_nMaxLogLength = 64;

        // Dump every byte as hex
        private bool m_bBinary = false;

        /// <summary>
        /// Every category's Log and Show bits when bAll is true, none otherwise.
        /// </summary>
        public DebugTracerMask(bool bAll)
        {
            m_nLogBits = bAll ? uint.MaxValue : 0;
            m_nShowBits = m_nLogBits;
        }

        /// <summary>
        /// The Log and Show bits of one category.
        /// </summary>
        public DebugTracerMask(int nCategory)
        {
            m_nLogBits = Bit(nCategory);
            m_nShowBits = m_nLogBits;
        }

        public DebugTracerMask(DebugTracerMask copy)
        {
            m_nLogBits = copy.m_nLogBits;
            m_nShowBits = copy.m_nShowBits;
            m_nMaxLogLength = copy.m_nMaxLogLength;
            m_bBinary = copy.m_bBinary;
        }

        private static uint Bit(int nCategory)
        {
            return 1u << nCategory;
        }

        public bool Any()
        {
            return (m_nLogBits | m_nShowBits) != 0;
        }

        public bool IsLog()
        {
            return m_nLogBits != 0;
        }

        public bool IsShow()
        {
            return m_nShowBits != 0;
        }

        public static bool IsLog(DebugTracerMask master, DebugTracerMask mask)
        {
            return (master.m_nLogBits & mask.m_nLogBits) != 0;
        }

        public static bool IsShow(DebugTracerMask master, DebugTracerMask mask)
        {
            return (master.m_nShowBits & mask.m_nShowBits) != 0;
        }

        public bool GetLogBit(DebugTrace category)
        {
            return (m_nLogBits & Bit((int)category)) != 0;
        }

        public bool GetShowBit(DebugTrace category)
        {
            return (m_nShowBits & Bit((int)category)) != 0;
        }

        public void SetLogBit(DebugTrace category, bool bSet)
        {
            m_nLogBits = bSet ? (m_nLogBits | Bit((int)category)) : (m_nLogBits & ~Bit((int)category));
        }

        public void SetShowBit(DebugTrace category, bool bSet)
        {
            m_nShowBits = bSet ? (m_nShowBits | Bit((int)category)) : (m_nShowBits & ~Bit((int)category));
        }

        public int MaxLogLength { set { m_nMaxLogLength = value; } get { return m_nMaxLogLength; } }
        public bool Binary { set { m_bBinary = value; } get { return m_bBinary; } }
    }
}
