/*
 * Drives a serial device subclass against a simulated instrument on a pseudo-terminal. The test
 * submits a command, sends a raw one, and checks that disconnecting and connecting again opens the
 * port a second time. The subclass frames replies at carriage return and counts connect events,
 * and the test uses that count to see each opening of the port.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace MileVia.MultiPortDevice.Tests
{
    /// <summary>A serial instrument as a caller writes one: replies end in CR.</summary>
    internal sealed class TestSerialDevice : SerialPortDevice
    {
        public int Connects;

        public TestSerialDevice(string strPort)
            : base(strPort, 115200, Parity.None, 8, StopBits.One, Handshake.None)
        {
        }

        protected override int FindEndOfPacket(byte[] bytes, int nStartOfPacket)
        {
            // Returns the index of the first CR at or after the packet start, or -1 while no CR
            // has arrived yet.
            return Array.IndexOf(bytes, (byte)'\r', nStartOfPacket);
        }

        protected override void OnConnectEvent(string strName)
        {
            // Counted atomically, because the test thread polls this field while connects happen.
            Interlocked.Increment(ref Connects);
            base.OnConnectEvent(strName);
        }
    }

    public class SerialPortDeviceTests
    {
        /// <summary>
        /// The serial line is the stand-in's IN pseudo-terminal; Mono's SerialPort opens it only
        /// with stubs/ptymodem preloaded (tests/PtyModem.targets).
        /// </summary>
        [Fact]
        public void SubmitSendsTheCommandWithOneCrAndReturnsTheReply()
        {
            using (var instrument = new Instrument())
            using (var device = new TestSerialDevice("/pipe/" + instrument.PipeNames[0]))
            {
                device.Connect();
                // Connect returns before the port is open, so Ready is polled for up to 5000.
                Assert.True(Instrument.Within(5000, () => device.Ready),
                    "serial port not open: is stubs/ptymodem preloaded?");

                CCommand cmd = device.SubmitCommand("IDN?", true, true);
                Assert.StartsWith("RA 0 IDN? MileVia, Generic, ", cmd.ReplyString);
                // The raw command carries its own CR, while SubmitCommand is expected to add
                // exactly one.
                Assert.Equal("RA 0 GET_CARTRIDGE_STATE 0", device.SendCustomCommand("GET_CARTRIDGE_STATE\r", 3000));
                Assert.Equal(1, device.Connects);

                device.Disconnect();
                device.Connect();
                // Reopening is detected by the connect count reaching 2 rather than by Ready.
                Assert.True(Instrument.Within(5000, () => device.Connects == 2), "the port was not opened again");
                Assert.Equal("RA 0 GET_CARTRIDGE_STATE 0", device.SendCustomCommand("GET_CARTRIDGE_STATE\r", 3000));
            }
        }
    }
}
