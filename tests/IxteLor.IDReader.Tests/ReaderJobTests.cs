/*
 * Drives the public reader jobs against the reader library libwinapi-reader.so. That library is
 * configured through the IDREADER_READERS, IDREADER_TAGS, IDREADER_DWELL_MS and IDREADER_LASER
 * environment variables, and its register and DAC values can be read back through
 * IDReaderSim_State. Plug sets these variables, runs a finder search and collects its Found
 * events; OpenOnly opens the single reader found. Unplugging and replugging are done by editing
 * IDREADER_READERS and passing WM_DEVICECHANGE codes to the finder. Reflection reaches private
 * fields to call device-level members directly. Environment variables and the pipe-type setting
 * are process-wide and outlive a test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using IxteLor.IDReader.IDReaderV3;
using IxteLor.IDReader.Public;
using IxteLor.RFID.Capture;
using IxteLor.ZenlaVio;
using Xunit;

namespace IxteLor.IDReader.Tests
{
    /// <summary>
    /// The public jobs against the stand-in reader of stubs/winapi-reader, which its IDREADER_*
    /// settings plug in and put tags in front of.
    /// </summary>
    public class ReaderJobTests
    {
        /// <summary>The stand-in's register (dac false) or DAC value of an attached reader.</summary>
        [DllImport("libwinapi-reader.so")]
        static extern uint IDReaderSim_State(uint unit, bool dac, uint index);

        /// <summary>
        /// Handle values from this library show whether a scan left a handle open, as checked in
        /// DeviceScansReleaseTheirDeviceInfoSets.
        /// </summary>
        [DllImport("libwinapi-reader.so")]
        static extern IntPtr CreateEvent(IntPtr sa, bool manual, bool initial, string name);

        [DllImport("libwinapi-reader.so")]
        static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// These are the standard Windows WM_DEVICECHANGE wParam codes for a device that has
        /// arrived and one whose removal is complete.
        /// </summary>
        const int DBT_DEVICEARRIVAL = 0x8000, DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// The variables must be set before the finder is created and searches, because the Found
        /// handler is attached ahead of Search.
        /// </summary>
        static IDReaderDeviceFinder Plug(string readers, List<IDReaderFoundEventArgs> found, string tags = "", int dwellMs = 500)
        {
            Environment.SetEnvironmentVariable("IDREADER_READERS", readers);
            Environment.SetEnvironmentVariable("IDREADER_TAGS", tags);
            Environment.SetEnvironmentVariable("IDREADER_DWELL_MS", dwellMs.ToString());
            var finder = new IDReaderDeviceFinder();
            finder.Found += (s, e) => found.Add(e);
            finder.Search();
            return finder;
        }

        /// <summary>
        /// Assert.Single fails unless exactly one reader is found, so the reader string must list
        /// one entry.
        /// </summary>
        static IDReaderConnection OpenOnly(string reader, string tags = "", int dwellMs = 500)
        {
            var found = new List<IDReaderFoundEventArgs>();
            Plug(reader, found, tags, dwellMs);
            return Assert.Single(found).Open();
        }

        /// <summary>
        /// GetField returns null if the private field is renamed, so GetValue then throws instead
        /// of returning a device.
        /// </summary>
        static IDReaderDeviceBase Device(IDReaderConnection connection)
        {
            return (IDReaderDeviceBase)typeof(IDReaderConnection)
                .GetField("idReaderDevice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
        }

        static string PathOf(uint unit)
        {
            return @"\\?\usb#vid_6666&pid_7171#" + unit + "#{101cdc60-1b2c-48af-8e2a-4b9d30b96f8d}";
        }

        /// <summary>The lParam Windows gives WM_DEVICECHANGE for a device interface.</summary>
        static IntPtr Broadcast()
        {
            // Allocates the broadcast header plus room for a name and zeroes all of it. The first
            // int is the total size and the second is the device-type field, set to 5.
            IntPtr p = Marshal.AllocHGlobal(28 + 256);
            for (int i = 0; i < 28 + 256; i++) Marshal.WriteByte(p, i, 0);
            Marshal.WriteInt32(p, 28 + 256);
            Marshal.WriteInt32(p, 4, 5);
            return p;
        }

        [Fact]
        public void FindsTheReadersAttachedAsTheyArePluggedAndUnplugged()
        {
            var found = new List<IDReaderFoundEventArgs>();
            // An empty reader list yields no Found event.
            IDReaderDeviceFinder finder = Plug("", found);
            Assert.Empty(found);

            Environment.SetEnvironmentVariable("IDREADER_READERS", "V3:31,V1:32");
            // Once the reader list is changed, the arrival message makes the finder find units 31
            // and 32. They are sorted because Found order is not asserted.
            finder.Handle_WM_DEVICECHANGE((IntPtr)DBT_DEVICEARRIVAL, Broadcast());
            List<IDReaderConnection> connections = found.Select(f => f.Open()).ToList();
            Assert.Equal(new ulong[] { 31, 32 }, connections.Select(c => c.UnitID).OrderBy(u => u));

            var closed = new List<ulong>();
            connections.ForEach(c => c.ClosedOrDisconnected += (s, e) => closed.Add(e.UnitID));
            Environment.SetEnvironmentVariable("IDREADER_READERS", "V1:32");
            // Unit 31 drops out of the list, so only its connection reports closing. Distinct
            // collapses the two events it gets.
            finder.Handle_WM_DEVICECHANGE((IntPtr)DBT_DEVICEREMOVECOMPLETE, Broadcast());
            Assert.Equal(new ulong[] { 31 }, closed.Distinct()); // raised for DeviceClosed and DeviceRemoved
            // Unit 32 is still listed and has to be closed by hand.
            connections.Single(c => c.UnitID == 32).Close();
        }

        [Theory]
        [InlineData("V1", 1u)]
        [InlineData("V2", 2u)]
        [InlineData("V3", 3u)]
        public void OpensTheVersionTheFeaturesRegisterReports(string model, uint version)
        {
            // Gives each version case its own unit, 41 to 43.
            uint unit = 40 + version;
            using (IDReaderConnection connection = OpenOnly(model + ":" + unit))
            {
                var device = (IDReaderDeviceBase)typeof(IDReaderConnection)
                    .GetField("idReaderDevice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
                // The device's ClientVersion is expected to match the model number in the reader
                // string, and decoding is on right after Open.
                Assert.Equal(version, device.ClientVersion);
                Assert.Equal(unit, connection.UnitID);
                Assert.True(connection.DecodeEnable);
            }
        }

        [Fact]
        public void ClosingOnClosedOrDisconnectedLetsTheUnplugFinish()
        {
            var found = new List<IDReaderFoundEventArgs>();
            IDReaderDeviceFinder finder = Plug("V3:33", found);
            IDReaderConnection connection = Assert.Single(found).Open();
            var closed = new List<ulong>();
            // Closing from inside the handler must not stop the removal handling: the handler runs
            // once for Close and once more for the removal, so 33 is recorded twice.
            connection.ClosedOrDisconnected += (s, e) => { closed.Add(e.UnitID); connection.Close(); };
            Environment.SetEnvironmentVariable("IDREADER_READERS", "");
            finder.Handle_WM_DEVICECHANGE((IntPtr)DBT_DEVICEREMOVECOMPLETE, Broadcast());
            Assert.Equal(new ulong[] { 33, 33 }, closed); // DeviceRemoved comes after Close
        }

        [Fact]
        public void LaserStartAndStopReachTheRegistersAndDacs()
        {
            Environment.SetEnvironmentVariable("IDREADER_LASER", "2400,1000,800,3000");
            using (IDReaderConnection connection = OpenOnly("V3:51"))
            {
                connection.StartLaser();
                // Register 1 is checked through a mask so that other bits in it do not affect the
                // test.
                Assert.Equal(0x8600u, IDReaderSim_State(51, false, 1) & 0x8600u); // laser, preamp, 5 V
                Assert.Equal(new uint[] { 2400, 3000, 1000, 800 }, Enumerable.Range(0, 4).Select(i => IDReaderSim_State(51, true, (uint)i)));
                connection.StopLaser();
                Assert.Equal(0u, IDReaderSim_State(51, false, 1) & 0x8600u);
            }
        }

        [Fact]
        public void UpperPowerLevelsFollowTheStoredLaserSettings()
        {
            Environment.SetEnvironmentVariable("IDREADER_LASER", "2400,1000,800,3000");
            using (IDReaderConnection connection = OpenOnly("V3:52"))
            {
                ILaser laser = Device(connection).Laser;
                // With the stored settings, SetFeatures is expected to set bit 0x10 of register 9.
                laser.PulsingSettingsInterface.SetFeatures();
                Assert.Equal(0x10u, IDReaderSim_State(52, false, 9) & 0x10u);
                laser.SettingsInterface.Recall();
                laser.SettingsInterface.Settings.Offset = 3100; // above the upper power limit
                // Only after the raised Offset is stored does the next SetFeatures clear that bit.
                laser.SettingsInterface.Store();
                laser.PulsingSettingsInterface.SetFeatures();
                Assert.Equal(0u, IDReaderSim_State(52, false, 9) & 0x10u);
            }
        }

        [Fact]
        public void V3CaptureGivesThePulsesStreamedAfterStart()
        {
            using (IDReaderConnection connection = OpenOnly("V3:53"))
            {
                IDReaderDeviceBase device = Device(connection);
                var captures = new List<IADCCapture>();
                device.CaptureComplete += (s, c) => captures.Add(c);
                Assert.True(device.StartCapture(8, 32));
                // The private capture parser is fetched so the test can feed stream words straight
                // to it instead of through the input pipe.
                var parser = (CaptureStreamParser)typeof(IDReaderDeviceV3)
                    .GetField("captureStreamParser", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);

                // Start sub-packet, one pulse of 32 8-bit samples (0..31) in 16 words, termination.
                parser.StartPacket(0x0000);
                for (int w = 0; w < 16; w++)
                {
                    // Each word carries two 8-bit samples, low byte first: w = 1 gives 0x0302,
                    // which is samples 2 and 3. Sixteen words therefore hold samples 0 to 31.
                    parser.Receive((ushort)(w * 0x0202 + 0x0100));
                }
                // The termination word ends the capture, and CaptureComplete is then expected
                // exactly once with one pulse.
                parser.StartPacket(0x1800);

                var pulse = (CaptureStreamParser.Pulse)Assert.Single(Assert.Single(captures).Pulses);
                Assert.Equal(Enumerable.Range(0, 32), Enumerable.Range(0, 32).Select(pulse.Code));
            }
        }

        [Theory]
        [InlineData("V1:61", "101,202")]
        [InlineData("V3:62", "101,5200,70000")]
        public void ReadsEachTagInFrontOnceUnderTheRepeatFilter(string reader, string tags)
        {
            // Each tag stays in front for 1000 ms.
            using (IDReaderConnection connection = OpenOnly(reader, tags, 1000))
            {
                var reads = new List<ulong>();
                connection.IDRead += (s, e) => { lock (reads) reads.Add(e.IDRead.ID); };
                // With repeat reads off and a 200 ms minimum delay, a tag that stays in front must
                // be reported once.
                connection.DecodeRepeatFilter.AllowRepeatReads = false;
                connection.DecodeRepeatFilter.MinimumRepeatDelay = TimeSpan.FromMilliseconds(200);
                connection.StartLaser();
                int n = tags.Split(',').Length;
                // Waits up to 1000 ms per tag plus 10 s, for example 13 s for three tags. The list
                // is locked because the handler and the test thread both touch it.
                Assert.True(SpinWait.SpinUntil(() => { lock (reads) return reads.Count >= n; }, 1000 * n + 10000));
                Thread.Sleep(1000); // the last tag stays in front for its dwell: no repeat may follow
                connection.StopLaser();
                // The reads must match the tag list in order and with no repeats.
                lock (reads) Assert.Equal(tags.Split(',').Select(ulong.Parse), reads);
            }
        }

        [Fact]
        public void CloseRaisesClosedOrDisconnectedOnceAndStopsPolling()
        {
            var log = new log4net.Appender.MemoryAppender();
            // A log4net memory appender captures log events so the test can look for register
            // writes later.
            log4net.Config.BasicConfigurator.Configure(log);
            IDReaderConnection connection = OpenOnly("V1:71");
            int closed = 0;
            connection.ClosedOrDisconnected += (s, e) => closed++;
            // The pause lets the decode poll run before the connection is closed.
            Thread.Sleep(300);
            connection.Close();
            // A second Close must not raise the event again.
            connection.Close();
            Assert.Equal(1, closed);
            log.Clear();
            // After the log is cleared, no register-write events may appear during 700 ms, which
            // covers about two poll periods.
            Thread.Sleep(700); // the decode poll runs every 250 ms
            Assert.Empty(log.GetEvents().Where(e => e.LoggerName.EndsWith(nameof(IOP_WRITE_REG))).Select(e => e.RenderedMessage));
        }

        /// <summary>
        /// Each case changes one reply byte and names the exception expected for it: byte 0 set to
        /// 1, byte 1 set to 5 or byte 2 set to 0x7F.
        /// </summary>
        [Theory]
        [InlineData(0, 1, typeof(FX2IOPManager.BadResponseStatusException))]
        [InlineData(1, 5, typeof(FX2IOPManager.BadResponseLengthException))]
        [InlineData(2, 0x7F, typeof(FX2IOPManager.BadResponseOperationException))]
        public void MailboxReplyFaultsAreReported(int offset, byte value, Type expected)
        {
            Environment.SetEnvironmentVariable("IDREADER_READERS", "V1:81");
            // The control pipe is opened directly on unit 81's device path, without the finder,
            // and has to succeed before any command is sent.
            var pipe = new ZenlaVioControlPipe(@"\\?\usb#vid_6666&pid_7171#81#{101cdc60-1b2c-48af-8e2a-4b9d30b96f8d}");
            Assert.True(pipe.DoOpenPipe());
            var manager = new FX2IOPManager(pipe);
            // The interceptor alters the reply in AfterSendCmd, which runs before the checks that
            // Execute is expected to fail on.
            manager.SetLogInterceptor(new ReplyCorrupter { Offset = offset, Value = value });
            var readReg = new IOP_READ_REG(0x02) { IopManager = manager };
            Assert.Throws(expected, () => readReg.Execute((byte)15));
            pipe.Dispose();
        }

        [Fact]
        public void DeviceScansReleaseTheirDeviceInfoSets()
        {
            // Finalizers are run first so that handles they free do not change the next free
            // handle between the two probes.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            IntPtr before = CreateEvent(IntPtr.Zero, false, false, null);
            CloseHandle(before);
            new IxteLor.ZenlaVio.ZenlaVioDeviceManager().FindDevices();
            new IxteLor.IDReader.ZenlaVioDeviceManager().FindDevices();
            IntPtr after = CreateEvent(IntPtr.Zero, false, false, null);
            CloseHandle(after);
            // Any handle left open by either device scan would make the second probe return a
            // different value.
            Assert.Equal(before, after); // the stand-in hands out the lowest free handle
        }

        [Fact]
        public void InputPipesReportAReaderThatCannotBeOpened()
        {
            // Both input-pipe kinds are expected to report failure from StartReading on unit 92's
            // path.
            using (var dual = new ZenlaVioInputPipe(PathOf(92), 1))
                Assert.False(dual.StartReading());
            using (var single = new ZenlaVioSingleThreadInputPipe(PathOf(92), 1))
                Assert.False(single.StartReading());
        }

        [Theory]
        [InlineData("DualThreaded", 93u)]
        [InlineData("SingleThreaded", 94u)]
        public void ReadingGoesOnAfterFailedReadsAndARestart(string pipeType, uint unit)
        {
            // The pipe type is process-wide. The finally block puts back the Native type and
            // normal process priority so later tests start from those settings.
            ZenlaVioInputPipeProvider.Type = (ZenlaVioInputPipeType)Enum.Parse(typeof(ZenlaVioInputPipeType), pipeType);
            try
            {
                // A 2000 ms dwell shows the three tags one after another, so each read below waits
                // for the next tag in turn.
                using (IDReaderConnection connection = OpenOnly("V3:" + unit, "101,202,303", 2000))
                {
                    var device = (IDReaderDeviceBase)typeof(IDReaderConnection)
                        .GetField("idReaderDevice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
                    object pipe = typeof(IDReaderDeviceBase).GetField("inputPipe", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
                    var reads = new List<ulong>();
                    connection.IDRead += (s, e) => { lock (reads) reads.Add(e.IDRead.ID); };
                    // Waits up to 5 s for the given ID to show up among the reads.
                    Func<ulong, bool> read = id => SpinWait.SpinUntil(() => { lock (reads) return reads.Contains(id); }, 5000);
                    connection.StartLaser();
                    Assert.True(read(101));
                    // The stand-in's CancelIo fails every read pending on the pipe.
                    ZenlaVioPipe.CancelIo((IntPtr)pipe.GetType().GetField("m_hHandleUSB", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pipe));
                    // Reading has to resume after the cancelled reads, and again after
                    // RestartInputPipe.
                    Assert.True(read(202));
                    device.RestartInputPipe();
                    Assert.True(read(303));
                    connection.StopLaser();
                }
            }
            finally
            {
                ZenlaVioInputPipeProvider.Type = ZenlaVioInputPipeType.Native;
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
            }
        }

        [Fact]
        public unsafe void PoolDisposeFreesOnlyTheBuffersItHolds()
        {
            // Creates a pool of two 256-byte buffers. One buffer is kept out, and the other is
            // taken and given back before Dispose.
            var pool = new SingleReaderSingleWriterPool(256, 2);
            ReadBufferDesc* held = pool.Get();
            pool.Release(pool.Get());
            pool.Dispose();
            // The buffer kept out must stay writable after the pool is disposed. The test then
            // frees it itself, first with its own Dispose and then with FreeHGlobal.
            held->Buffer[255] = 1; // still its holder's
            Assert.Equal(256u, held->BufferSize);
            held->Dispose();
            Marshal.FreeHGlobal((IntPtr)held);
        }

        [Fact]
        public void LoaderReportsAnImageItCannotStore()
        {
            Environment.SetEnvironmentVariable("IDREADER_READERS", "V1:95");
            var pipe = new ZenlaVioControlPipe(PathOf(95));
            Assert.True(pipe.DoOpenPipe());
            using (var loader = new ZenlaVioFX2Loader(pipe))
            {
                // An empty image is expected to be rejected and a 100-byte image accepted.
                Assert.False(loader.ReadRomImage(new byte[0]));
                Assert.True(loader.ReadRomImage(new byte[100]));
                Assert.True(loader.StoreImage());
                // Searching with an empty reader list takes unit 95 away, so the next StoreImage
                // must fail.
                Plug("", new List<IDReaderFoundEventArgs>()); // unplugged
                Assert.False(loader.StoreImage());
            }
            pipe.Dispose();
        }

        /// <summary>Alters one byte of the reply the reader sent, as a faulty link would.</summary>
        class ReplyCorrupter : IFX2InstrumentOperationInterceptor
        {
            /// <summary>
            /// Offset is the index of the reply byte to overwrite and Value is the byte written
            /// there.
            /// </summary>
            public int Offset;
            public byte Value;

            /// <summary>
            /// Before changing anything, it checks that the send succeeded and that byte 0 of the
            /// reply is 0.
            /// </summary>
            public unsafe void AfterSendCmd(byte* rspBuf, uint rspLen, bool success)
            {
                Assert.True(success);
                Assert.Equal(0, rspBuf[0]);
                rspBuf[Offset] = Value;
            }

            /// <summary>
            /// The remaining interceptor members do nothing here.
            /// </summary>
            public void OnInitCmd(byte opCode, string name) { }
            public void OnInitCmd(FX2InstrumentOperation instrumentOperation) { }
            public unsafe void BeforeSendCmd(byte* cmdBuf, uint cmdLen) { }
            public void OnPutU8(byte u8Data, string fieldName) { }
            public void OnPutU16(ushort u16Data, string fieldName) { }
            public void OnPutU32(uint u32Data, string fieldName) { }
            public unsafe void OnPutBlock(byte* pBlock, uint size, string fieldName) { }
            public void OnGetU8(byte u8Data, string fieldName) { }
            public void OnGetU16(ushort u16Data, string fieldName) { }
            public void OnGetU32(uint u32Data, string fieldName) { }
            public unsafe void OnGetBlock(byte* pBlock, uint size, string fieldName) { }
            public void OnCheckRspError(uint minExpectedLength, Exception exception) { }
        }
    }
}
