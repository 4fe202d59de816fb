using System;

namespace IxteLor.RFID
{
    /// <summary>
    /// Event handler passed a new ID read from an RFID device
    /// </summary>
    /// <param name="device"><see cref="IIDReaderDevice"/> reporting ID read</param>
    /// <param name="read"><see cref="IIDRead"/> instance that was reported</param>
    public delegate void IDReadEventHandler(IIDReaderDevice device, IIDRead read);

    /// <summary>
    /// One tag read; Time stays at the first read while Repeat counts consecutive reads.
    /// </summary>
    public interface IIDRead
    {
        /// <summary>
        /// Read identifier
        /// </summary>
        ulong ID { get; }

        /// <summary>
        /// Count of consecutive reads of an MT ID in a non-inactivity period
        /// </summary>
        uint Repeat { get; }

        /// <summary>
        /// Time of initial read
        /// </summary>
        DateTime Time { get; }
    }
}
