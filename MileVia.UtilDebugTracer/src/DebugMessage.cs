namespace MileVia.UtilDebugTracer
{
    /// <summary>
    /// One queued trace message: its text and the mask it was traced with.
    /// </summary>
    public class DebugMessage
    {
        private DebugTracerMask m_Mask;
        private string m_strMessage;

        public DebugTracerMask Mask { set { m_Mask = value; } get { return m_Mask; } }
        public string Message { set { m_strMessage = value; } get { return m_strMessage; } }
    }
}
