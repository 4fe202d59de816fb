/*
 * Tests the circular buffer's rules for several readers, the command queue's order and its
 * not-empty event, error-code parsing of reply strings, and reading a named configuration section.
 * Circular-buffer readers are allocated through a position passed by ref and carry a client label.
 * A write that overtakes a reader hands that reader's label back through an out string. The
 * assembly attribute turns off test parallelization, so every test here runs one at a time,
 * including the threaded one.
 */
using System;
using Xunit;

// Mono's ConfigurationManager is not safe to initialize from parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MileVia.MultiPortDevice.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Builds a packet with a single point, so each written packet can be told apart by reading
        /// back point 0.
        /// </summary>
        private static CParsedDataPacket Packet(float value)
        {
            var packet = new CParsedDataPacket(1);
            packet[0] = value;
            return packet;
        }

        [Fact]
        public void CircularBufferReaderSeesOnlyLaterPacketsAndTheSlowestClearsThem()
        {
            var buffer = new CCircularBuffer<CParsedDataPacket, string>();
            string overflow;
            // Written before any reader exists, so the readers allocated next start past it and
            // never see value 1.
            buffer.WriteNext(Packet(1), out overflow);
            CCirBufferPos fast = new CCirBufferPos(), slow = new CCirBufferPos();
            buffer.AllocateReader(ref fast, "fast");
            buffer.AllocateReader(ref slow, "slow");
            Assert.True(buffer.WriteNext(Packet(2), out overflow));
            Assert.True(buffer.WriteNext(Packet(3), out overflow));

            CParsedDataPacket read;
            Assert.True(buffer.ReadNext(ref fast, out read));
            Assert.Equal(2, read.PointAt(0));
            Assert.True(buffer.ReadNext(ref slow, out read));   // the slowest reader frees the slot
            Assert.Equal(2, read.PointAt(0));
            int nPackets;
            // Both readers have now taken packet 2, and slow still has packet 3 unread. That is
            // one point in one packet, because each packet holds a single point.
            Assert.Equal(1, buffer.GetUnreadPointCount(slow, out nPackets));
            Assert.Equal(1, nPackets);
            Assert.True(buffer.DeAllocateReader(ref fast));
        }

        [Fact]
        public void CircularBufferWrapMovesALappedReaderAheadAndReportsItsClient()
        {
            var buffer = new CCircularBuffer<CParsedDataPacket, string>();
            // SetSize returns the size it took. Three slots hold three unread packets for one
            // reader.
            Assert.Equal(3, buffer.SetSize(3));
            CCirBufferPos pos = new CCirBufferPos();
            buffer.AllocateReader(ref pos, "client");
            string overflow;
            for (int i = 1; i <= 3; i++)
                Assert.True(buffer.WriteNext(Packet(i), out overflow));

            // The fourth write laps the only reader, so WriteNext returns false and names that
            // reader's client. The reader is moved ahead, and only packet 4 remains for it, as the
            // next asserts show.
            Assert.False(buffer.WriteNext(Packet(4), out overflow));
            Assert.Equal("client", overflow);
            Assert.Equal(1, buffer.GetUnreadCount(pos));
            CParsedDataPacket read;
            Assert.True(buffer.ReadNext(ref pos, out read));
            Assert.Equal(4, read.PointAt(0));
            Assert.False(buffer.ReadNext(ref pos, out read));
        }

        [Fact]
        public void CircularBufferReadersComeAndGoWhileAnotherThreadWalksThem()
        {
            var buffer = new CCircularBuffer<CParsedDataPacket, string>();
            buffer.SetSize(1);
            // A single slot and a hundred idle readers give Reset a long reader list to walk while
            // the client thread keeps adding and removing its own reader.
            for (int i = 0; i < 100; i++)
            {
                CCirBufferPos other = new CCirBufferPos();
                buffer.AllocateReader(ref other, "other");
            }

            // Catches any exception from the Reset loop, so the client thread is still stopped and
            // joined before the assertion runs.
            Exception error = null;
            bool bDone = false;
            var client = new System.Threading.Thread(() =>
            {
                while (!bDone)
                {
                    CCirBufferPos pos = new CCirBufferPos();
                    buffer.AllocateReader(ref pos, "client");
                    buffer.DeAllocateReader(ref pos);
                }
            });
            client.Start();
            try
            {
                for (int i = 0; i < 20000; i++)
                    buffer.Reset();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // Ends the client thread's allocate and deallocate loop.
            bDone = true;
            client.Join();
            Assert.Null(error);
        }

        [Fact]
        public void CommandQueueIsFirstInFirstOutAndSignalsWhileNotEmpty()
        {
            // Each PushToEnd returns the new count of the queue.
            var queue = new CCommandQueue();
            byte[] a = { 65 }, b = { 66 }, c = { 67 };
            Assert.Equal(1, queue.PushToEnd(new CCommand(ref a, false)));
            Assert.Equal(2, queue.PushToEnd(new CCommand(ref b, false)));
            Assert.Equal(3, queue.PushToEnd(new CCommand(ref c, false)));

            Assert.Equal(a, queue.PopFromTop().CommandBytes);
            // The event stays set while items remain and is cleared by the pop that empties the
            // queue. Popping an empty queue then returns null.
            Assert.True(queue.QueueNotEmptyEvent.WaitOne(0));
            Assert.Equal(b, queue.PopFromTop().CommandBytes);
            Assert.Equal(c, queue.PopFromTop().CommandBytes);
            Assert.False(queue.QueueNotEmptyEvent.WaitOne(0));
            Assert.Null(queue.PopFromTop());

            queue.PushToEnd(new CCommand(ref a, false));
            // RemoveAll empties the queue and also clears the event.
            queue.RemoveAll();
            Assert.Equal(0, queue.Count);
            Assert.False(queue.QueueNotEmptyEvent.WaitOne(0));
        }

        /// <summary>
        /// Per the cases, replies of seven characters or fewer give 0, and digits past the seventh
        /// character are ignored. E0123 yields 123, so the digits are read as a number.
        /// </summary>
        [Theory]
        [InlineData("E0123 busy", 123u)]
        [InlineData("ER 1016 FOO Invalid command", 1016u)]
        [InlineData("RA 0 IDN? MileVia, Generic", 0u)]
        [InlineData("RA 0 GET 12345", 0u)]       // digits past the first 7 characters
        [InlineData("E1234", 0u)]                // 7 characters or fewer
        public void ErrorCodeIsTheFirstFourDigitsInTheFirstSevenCharacters(string strReply, uint nCode)
        {
            Assert.Equal(nCode, MultiPortDevice.ParseForErrorCode(strReply));
        }

        [Fact]
        public void ConfigSectionReadsTheNamedSectionOfTheAppConfig()
        {
            // Reads a section of the test assembly's configuration. The expected port, baud rate
            // and key order come from that file.
            var section = new ConfigSection("SerialInstrument");
            Assert.Equal("/dev/ttyS1", section[section.PORTNAME]);
            Assert.Equal("115200", ConfigSection.GetValue("SerialInstrument", section.BAUDRATE));
            // A key missing from an existing section reads null. Any key of a missing section
            // reads as empty rather than null, and a missing section has no keys.
            Assert.Null(section[section.HANDSHAKE]);
            Assert.Equal(new[] { "COMPort", "BaudRate", "Parity" }, section.AllKeys);

            Assert.Equal("", new ConfigSection("NoSuchSection")[section.PORTNAME]);
            Assert.Empty(ConfigSection.GetAllKeys("NoSuchSection"));
        }
    }
}
