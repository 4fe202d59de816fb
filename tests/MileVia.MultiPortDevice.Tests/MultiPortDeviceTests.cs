/*
 * Runs a device against the live Python instrument through its pipes. The tests cover the IDN
 * reply, simulation mode, synchronous and failing commands, and event lines. They also cover data
 * packets in two formats, loss of the connection, the client lock and status polling. Events
 * arrive on device threads, so handlers lock the lists they fill and checks wait with
 * Instrument.Within.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace MileVia.MultiPortDevice.Tests
{
    /// <summary>Each test: a fresh stand-in instrument and a device connected to it.</summary>
    public class MultiPortDeviceTests : IDisposable
    {
        private readonly Instrument m_Instrument = new Instrument();
        private readonly TestDevice m_Device;

        public MultiPortDeviceTests()
        {
            m_Device = new TestDevice(m_Instrument.PipeNames);
            // Construction returns before the connection is ready, so the fixture polls for up to
            // ten seconds.
            Assert.True(Instrument.Within(10000, () => m_Device.Ready), "the device never became ready");
        }

        public void Dispose()
        {
            // The device is closed first, while the instrument's pipes still exist.
            m_Device.Dispose();
            m_Instrument.Dispose();
        }

        [Fact]
        public void ConnectSendsIdnAndFillsDeviceInfo()
        {
            Assert.Equal("MileVia", m_Device.DeviceInfo.InstrumentIDN);
            Assert.Equal("Generic", m_Device.DeviceInfo.DeviceType);
            Assert.Matches("^[0-9A-F]{8}$", m_Device.DeviceInfo.SerialNumber);
            Assert.Equal("1.0.0", m_Device.DeviceInfo.FirmwareVersion);
            // The initialization event is raised asynchronously, so the test waits for it before
            // comparing.
            Assert.True(Instrument.Within(2000, () => { lock (m_Device.Initialized) return m_Device.Initialized.Count > 0; }));
            lock (m_Device.Initialized) Assert.Equal(new[] { "TestDevice" }, m_Device.Initialized);
        }

        [Fact]
        public void SimulatedDeviceJoinsTheSimulatorsPipesWithoutTheRouter()
        {
            using (var simulator = new Instrument())
            using (var device = new TestDevice(simulator.PipeNames, true))
            {
                // With Simulation true the device must still become ready and get the IDN reply
                // from this second instrument.
                Assert.True(Instrument.Within(10000, () => device.Ready));
                Assert.Equal("MileVia", device.DeviceInfo.InstrumentIDN);
            }
        }

        [Fact]
        public void SynchronousCommandGetsItsReplyAndAnErrorCodeRaisesReplyError()
        {
            var errors = new List<Tuple<int, string>>();
            m_Device.OnCommandReplyError += (code, reply) => { lock (errors) errors.Add(Tuple.Create(code, reply)); };

            // SendCustomCommand waits up to the given milliseconds and returns the reply line
            // itself.
            Assert.Equal("RA 0 GET_CARTRIDGE_STATE 0", m_Device.SendCustomCommand("GET_CARTRIDGE_STATE", 3000));
            CCommand cmd = m_Device.SubmitCommand("NO_SUCH_COMMAND", true, true);
            // An unknown command still completes with an ER line; its number, 1016, and the whole
            // line are passed to OnCommandReplyError.
            Assert.Equal("ER 1016 NO_SUCH_COMMAND Invalid command", cmd.ReplyString);
            // The error event is raised separately from the command's completion, so the test
            // waits for it.
            Assert.True(Instrument.Within(2000, () => { lock (errors) return errors.Count == 1; }));
            lock (errors) Assert.Equal(Tuple.Create(1016, "ER 1016 NO_SUCH_COMMAND Invalid command"), errors[0]);
        }

        [Fact]
        public void CartridgeQuerySetsTheStateAndResetClockIsAnswered()
        {
            var changes = new List<int>();
            m_Device.OnCartridgeStatusChanged += opened => { lock (changes) changes.Add(opened); };

            // Only the query reports the state here: the instrument raises no event for it.
            var query = new CommandQueryCartridge();
            m_Device.SubmitCommand(query);
            Assert.True(query.WaitForCompletion());
            // The query leaves CartridgeDetected false and raises the change event exactly once,
            // with 1.
            Assert.False(m_Device.CartridgeDetected);
            lock (changes) Assert.Equal(new[] { 1 }, changes);

            var reset = new CommandResetClock();
            m_Device.SubmitCommand(reset);
            Assert.True(reset.WaitForCompletion());
            Assert.Equal("RA 0 RESET_CLOCK", reset.ReplyString);
        }

        [Fact]
        public void EventLinesReachTheirEvents()
        {
            var cartridge = new List<int>();
            var errors = new List<string>();
            var events = new List<string>();
            var homed = new List<double>();
            m_Device.OnCartridgeStatusChanged += opened => { lock (cartridge) cartridge.Add(opened); };
            m_Device.OnDeviceError += (t, code, caption, detail) => { lock (errors) errors.Add(code + "|" + caption + "|" + detail); };
            m_Device.OnDeviceEvent += (t, code, caption, detail) => { lock (events) events.Add(code + "|" + caption + "|" + detail); };
            m_Device.OnSystemHomeCompleted += t => { lock (homed) homed.Add(t); };

            m_Device.SendCustomCommand("SET_CARTRIDGE 1", 3000);
            // The text after the two numbers splits at the comma into caption and detail, and an
            // empty detail stays empty.
            m_Device.SendCustomCommand("EVENT 5 1 Lamp failure,current 0 mA", 3000);
            m_Device.SendCustomCommand("EVENT 4 0 Fan stopped,", 3000);
            // The lines with 1 and 0 in the second field are expected on OnDeviceError, those with
            // 3 and 2 on OnDeviceEvent.
            m_Device.SendCustomCommand("EVENT 23 3 Motion completed,x axis", 3000);
            m_Device.SendCustomCommand("EVENT 42 2 Plate moved,", 3000);
            m_Device.SendCustomCommand("HOME_ALL", 3000);

            // HOME_ALL is sent last, so once its event arrives the checks below expect the earlier
            // ones to have been raised.
            Assert.True(Instrument.Within(3000, () => { lock (homed) return homed.Count == 1; }));
            // SET_CARTRIDGE 1 raises the change event with 0 and sets CartridgeDetected.
            lock (cartridge) Assert.Equal(new[] { 0 }, cartridge);
            Assert.True(m_Device.CartridgeDetected);
            lock (errors) Assert.Equal(new[] { "5|Lamp failure|current 0 mA", "4|Fan stopped|" }, errors);
            lock (events) Assert.Equal(new[] { "23|Motion completed|x axis", "42|Plate moved|" }, events);
            lock (homed) Assert.True(homed[0] > 0);
        }

        [Fact]
        public void DataPacketsOfBothFormatsAreReassembledIntoTheBuffer()
        {
            CCirBufferPos pos = null;
            m_Device.AllocateReaderForParsedBuffer(0, ref pos);

            // The instrument writes every packet in two parts, 100 ms apart.
            m_Device.SendCustomCommand("START_DATA RD 0005", 3000);
            System.Threading.Thread.Sleep(500);
            m_Device.SendCustomCommand("STOP_DATA", 3000);
            m_Device.SendCustomCommand("START_DATA SD 00000103", 3000);
            System.Threading.Thread.Sleep(500);
            m_Device.SendCustomCommand("STOP_DATA", 3000);
            System.Threading.Thread.Sleep(300);

            float[] data;
            int nLength = m_Device.ReadParsedDataBuffer(0, ref pos, out data);
            Assert.Equal(data.Length, nLength);
            // The buffer holds the packet count, then per packet its time, its mask as the bits of
            // a float, and one value per set bit. Mask 5 (bits 0 and 2) gives two values, and
            // 0x103 (bits 0, 1 and 8) gives three.
            int nPackets = (int)data[0], i = 1;
            var masks = new List<uint>();
            double lastTime = -1;
            for (int p = 0; p < nPackets; p++)
            {
                double time = data[i++];
                uint mask = BitConverter.ToUInt32(BitConverter.GetBytes(data[i++]), 0);
                int nPoints = mask == 5 ? 2 : 3;
                Assert.True(time > lastTime);
                for (int k = 0; k < nPoints; k++)
                    Assert.Equal(p + 0.25f * k, data[i++]);      // packet number + 0.25 * channel
                masks.Add(mask);
                lastTime = time;
            }
            // Every float read was used by the layout above, none left over or missing.
            Assert.Equal(nLength, i);
            Assert.True(masks.Count(m => m == 5) >= 1 && masks.Count(m => m == 0x103) >= 1);
            // OrderBy is stable and puts false before true, so this holds only if every mask-5
            // packet precedes every 0x103 packet.
            Assert.Equal(masks.OrderBy(m => m == 0x103), masks);

            m_Device.DeallocateReaderForParsedBuffer(0, ref pos);
            Assert.Null(pos);
        }

        [Fact]
        public void DataPacketSplitAfterANoiseByteIsKept()
        {
            CCirBufferPos pos = null;
            m_Device.AllocateReaderForParsedBuffer(0, ref pos);
            // A noise byte, the header and the mask of channel 0 in one chunk; time and value in the next.
            byte[] first = { 0x7F, (byte)'R', (byte)'D', 1, 0 };
            byte[] second = new byte[12];
            // Eight zero bytes of time, then the float 2.5 at offset 8: twelve bytes in all.
            BitConverter.GetBytes(2.5f).CopyTo(second, 8);
            // The private ProcessRDPacket is called by reflection with each chunk as its own
            // packet, which forces the split.
            var process = typeof(MultiPortDevice).GetMethod("ProcessRDPacket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            process.Invoke(m_Device, new object[] { new CPacket(null, ref first) });
            process.Invoke(m_Device, new object[] { new CPacket(null, ref second) });

            float[] data;
            m_Device.ReadParsedDataBuffer(0, ref pos, out data);
            // data[0] is the packet count, 1, and data[3] the value after time and mask, 2.5.
            Assert.Equal(new[] { 1f, 2.5f }, new[] { data[0], data[3] });
        }

        [Fact]
        public void ConnectionLossRaisesNetworkErrorAndDisposeEndsCleanly()
        {
            var network = new List<int>();
            m_Device.OnNetworkError += code => { lock (network) network.Add(code); };

            m_Instrument.Dispose();
            Assert.True(Instrument.Within(5000, () => { lock (network) return network.Count > 0; }));
            // The loss is reported with code -1, and Ready drops to false.
            lock (network) Assert.Equal(-1, network[0]);
            Assert.False(m_Device.Ready);

            Stopwatch watch = Stopwatch.StartNew();
            m_Device.Dispose();
            // Dispose must finish within eight seconds with the instrument gone, and a later
            // command returns an empty string.
            Assert.True(watch.ElapsedMilliseconds < 8000);
            Assert.Equal("", m_Device.SendCustomCommand("IDN?", 100));
        }

        [Fact]
        public void LockIsHeldAgainstOtherCookiesUntilReleased()
        {
            int cookie = m_Device.AcquireLock();
            Assert.Equal(0, m_Device.AcquireLock());    // a second client gets no cookie while it is held
            // IsLocked tells whether the device is locked against the given cookie: false for the
            // holder, true for any other.
            Assert.False(m_Device.IsLocked(cookie));
            Assert.True(m_Device.IsLocked(cookie + 1));
            // Releasing with a cookie that does not hold the lock changes nothing.
            m_Device.ReleaseLock(cookie + 1);
            Assert.True(m_Device.IsLocked(cookie + 1));
            m_Device.ReleaseLock(cookie);
            Assert.False(m_Device.IsLocked(cookie + 1));

            int next = m_Device.AcquireLock();
            Assert.NotEqual(cookie, next);
            // A new acquisition gets a new cookie, so the old one is now locked out.
            Assert.True(m_Device.IsLocked(cookie));
        }

        [Fact]
        public void ZeroStatusTimeoutStopsThePolling()
        {
            // Polls counts OnQueryStatus calls; the test expects a timeout of 0 to stop them.
            m_Device.StatusTimeout = 0;
            System.Threading.Thread.Sleep(2200);    // the wait begun at construction takes the default 2000 ms
            int nPolls = m_Device.Polls;
            System.Threading.Thread.Sleep(300);
            Assert.Equal(nPolls, m_Device.Polls);
            m_Device.StatusTimeout = 100;           // polling resumes after the current wait
            System.Threading.Thread.Sleep(1500);
            Assert.True(m_Device.Polls > nPolls);
        }
    }
}
