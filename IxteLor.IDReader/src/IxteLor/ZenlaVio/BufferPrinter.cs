using System.Text;

namespace IxteLor.ZenlaVio
{
    /// <summary>
    /// Formats raw buffers for the log.
    /// </summary>
    internal static class BufferPrinter
    {
        /// <summary>
        /// The bytes as two-digit hex values separated by spaces, e.g. "0A FF 00".
        /// </summary>
        public static unsafe string PrintBytes(byte* buffer, uint length)
        {
            var sb = new StringBuilder();
            for (uint i = 0; i < length; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(buffer[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
