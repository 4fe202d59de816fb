using System.Collections.Generic;

namespace IxteLor.RFID.Capture
{
    /// <summary>
    /// One pulse of a capture: its samples as a data source.
    /// </summary>
    public interface IPulse : IDataSource
    {
    }

    /// <summary>
    /// The pulses of one capture, in capture order.
    /// </summary>
    public interface IPulseList : IList<IPulse>
    {
    }
}
