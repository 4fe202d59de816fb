/*
 * Holds the settings SerialPortDevice's port thread reads whenever it builds a new port while
 * connecting; the setters allow changes, which apply only when a new port is built.
 */
using System.IO.Ports;

namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// The settings a SerialPortDevice opens its port with.
    /// </summary>
    public class SerialPortConnectionParam
    {
        public SerialPortConnectionParam(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake)
        {
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            Handshake = handshake;
        }

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        /// <summary>
        /// Handshake is not a constructor argument of the port; it is assigned to the port after
        /// construction.
        /// </summary>
        public Handshake Handshake { get; set; }
    }
}
