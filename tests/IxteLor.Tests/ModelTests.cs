/*
 * Tests the data model end to end. A data source converts codes to values and times, and its
 * subsequences are offset views of it. A ring buffer is used alone and across two threads, and a
 * bit unpacker regroups word widths. Further cases cover a reflective property printer, strobe
 * masks and sets in text and native form, and captures that cut samples into pulses. An FTDI
 * device manager is fed from the FTDI_DEVICES environment variable. Source builds the data source
 * shared by the conversion and capture tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IxteLor.Collections;
using IxteLor.DataSource;
using IxteLor.RFID;
using IxteLor.RFID.Capture;
using IxteLor.RFID.FTDI;
using Xunit;

namespace IxteLor.Tests
{
    public class Link
    {
        public string Name { get; set; }
        public Link Next { get; set; }
    }

    public class ModelTests
    {
        /// <summary>
        /// The expected values fit code * 0.5 - 1 and time = index * 2: code 10 gives 4.0 and
        /// sample 3 time 6.0.
        /// </summary>
        static DataSource.DataSource Source(params int[] codes)
        {
            return new DataSource.DataSource(codes, new LinearConversion(0.5, -1), new TrivialTimeSource(2, codes.Length));
        }

        [Fact]
        public void DataSourceConvertsCodesAndSubsequencesOffsetThem()
        {
            var ds = Source(10, 20, 30, 40);
            Assert.Equal(4.0, ds[0]);
            Assert.Equal(6.0, ds.TimeSource.Time(3));
            // The view starts at sample 1 with length 2, so its index 1 is code 30 (30 * 0.5 - 1 =
            // 14), and index 2 lies past its own end although the source goes on.
            var sub = new DataSourceSubsequence(ds, 1, 2);
            Assert.Equal(2, sub.Length);
            Assert.Equal(14.0, sub[1]);
            Assert.Equal(20, sub.Code(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => sub[2]);
        }

        [Fact]
        public void RingBufferKeepsOrderAndReportsFullAndEmpty()
        {
            var q = new LockFreeRingBufferQueue<int>(2);
            int v = 0;
            Assert.False(q.Pull(ref v));
            // A constructor argument of 2 gives room for four items, so the fifth push fails until
            // a pull frees a slot.
            for (int i = 1; i <= 4; i++)
                Assert.True(q.Push(i));
            Assert.False(q.Push(5));
            Assert.True(q.Pull(ref v));
            Assert.Equal(1, v);
            Assert.True(q.Push(5));
            var rest = new List<int>();
            while (q.Pull(ref v))
                rest.Add(v);
            // Items leave in push order, even across the wrap caused by pushing 5 after pulling 1.
            Assert.Equal(new[] { 2, 3, 4, 5 }, rest);
            Assert.True(q.IsEmpty);
        }

        [Fact]
        public void RingBufferHandsEveryItemToAConcurrentPuller()
        {
            const int count = 100000;
            var q = new LockFreeRingBufferQueue<int>(1);
            // The producer spins while the buffer is full and the test thread spins while it is
            // empty, so every push races a pull; a background thread cannot keep the process
            // alive.
            var producer = new Thread(() => { for (int i = 1; i <= count; i++) while (!q.Push(i)) { } }) { IsBackground = true };
            producer.Start();
            int v = 0, wrong = 0;
            for (int i = 1; i <= count; i++)
            {
                while (!q.Pull(ref v)) { }
                // Any lost, repeated or reordered item shows up as wrong > 0.
                if (v != i) wrong++;
            }
            Assert.Equal(0, wrong);
        }

        /// <summary>
        /// Bits are taken lowest first and leftovers wait for the next input. For 16 to 14, 0xFFFF
        /// gives 0x3FFF with two bits left, and those plus 0x0000 give 0x3. For 8 to 12, 0xAB plus
        /// nibble D of 0xCD gives 0xDAB, and C joins 0xEF as 0xEFC. Bits short of a full output are
        /// not emitted.
        /// </summary>
        [Theory]
        [InlineData(16u, 14u, new uint[] { 0xFFFF, 0x0000 }, new ulong[] { 0x3FFF, 0x3 })]
        [InlineData(8u, 12u, new uint[] { 0xAB, 0xCD, 0xEF }, new ulong[] { 0xDAB, 0xEFC })]
        [InlineData(32u, 8u, new uint[] { 0x12345678 }, new ulong[] { 0x78, 0x56, 0x34, 0x12 })]
        public void BitUnpackerRepacksWidths(uint inWidth, uint outWidth, uint[] input, ulong[] expected)
        {
            var words = new List<ulong>();
            var unpacker = new BitUnpacker { InputWidth = inWidth, OutputWidth = outWidth, Handler = words.Add };
            foreach (uint w in input)
                unpacker.Unpack(w);
            Assert.Equal(expected, words);
            Assert.Throws<ArgumentException>(() => unpacker.InputWidth = 33);
        }

        [Fact]
        public void PropertyEnumeratorListsBrowsableValuesRecursively()
        {
            var metadata = new ADCCaptureMetadata(9, ReaderPosition.Unknown, null);
            // Each object prints as its type name with name=value pairs in parentheses, recursing
            // into nested objects; the null tags argument shows up as an empty collection whose
            // indexer prints as Item[].
            Assert.Equal("ADCCaptureMetadata( ExpectedMTID=9, ReaderPosition=Unknown, Tags=ReadOnlyCollection`1( Count=0, Item[] )  ) ",
                         PropertyEnumerator.Enumerate(metadata));
            Assert.EndsWith("NumStrobes=2, NativeData ) ", PropertyEnumerator.Enumerate(new StrobeMask(3, 1, 2)));
        }

        [Fact]
        public void PropertyEnumeratorPrintsNullsAndStopsAtBackReferences()
        {
            Assert.Equal("Link( Name=, Next= ) ", PropertyEnumerator.Enumerate(new Link()));
            var a = new Link { Name = "a", Next = new Link { Name = "b" } };
            a.Next.Next = a;
            // A null prints as nothing after the equals sign. An object met again, here a reached
            // through b.Next, prints as the bare property name, which ends the cycle.
            Assert.Equal("Link( Name=a, Next=Link( Name=b, Next )  ) ", PropertyEnumerator.Enumerate(a));
        }

        [Fact]
        public void StrobeMaskConvolvesCountsAndRoundTripsHex()
        {
            var mask = new StrobeMask(0x80000003, 0x80000001, 7);
            // The counts fit counting selected bits where the input equals the sense bit. For 0x1,
            // bits 0 and 1 match and bit 31 does not, giving 2. For 0x80000001, all three selected
            // bits match, giving 3.
            Assert.Equal(2u, mask.Convolve(0x1));
            Assert.Equal(3u, mask.Convolve(0x80000001));
            Assert.Equal(3u, mask.NumStrobes);
            // Bits print from 31 down to 0, x for unselected and the sense bit for selected, so
            // select 0x80000003 with sense 0x80000001 gives 1, 29 x, 0, 1.
            Assert.Equal("1" + new string('x', 29) + "01", mask.ToString());
            var text = new StringWriter();
            mask.Write(text);
            // Select, sense and norm are written as eight hex digits each, one per line; carriage
            // returns are stripped so either newline passes.
            Assert.Equal("80000003\n80000001\n00000007\n", text.ToString().Replace("\r", ""));
            var read = new StrobeMask();
            read.Read(new StringReader(text.ToString()));
            Assert.Equal(mask.ToString(), read.ToString());
            Assert.Equal(7u, read.Copy().Norm);
            Assert.False(StrobeMask.IsEmpty(read));
            Assert.True(StrobeMask.IsEmpty(new StrobeMask(uint.MaxValue, uint.MaxValue, 0)));
        }

        [Fact]
        public void StrobeMaskReadRejectsBadText()
        {
            var mask = new StrobeMask();
            Assert.Throws<FormatException>(() => mask.Read(new StringReader("0000000f\nzz\n1\n")));
            // The first line was applied before the second failed, so a failed Read leaves the
            // mask partly changed.
            Assert.Equal(0xFu, mask.Select);
            Assert.Throws<ArgumentNullException>(() => mask.Read(new StringReader("1\n")));
        }

        [Fact]
        public void StrobeSetCopiesIntoTargetAndKeepsNativeDataCurrent()
        {
            var source = new StrobeSet();
            source.MaskZero.Select = 0xF0;
            source.MaskOne.Sense = 0x0F;
            // A change to the managed mask is visible at once in the native data.
            Assert.Equal(0xF0u, source.NativeData.MaskZero.select);
            var target = new StrobeSet();
            source.CopyInto(target);
            Assert.Equal(0xF0u, target.MaskZero.Select);
            Assert.Equal(0x0Fu, target.NativeData.MaskOne.sense);
            Assert.Equal(0xF0u, source.MaskZero.Select);
            var back = new StrobeSet(target.NativeData);
            Assert.Equal(target.ToString(), back.ToString());
            Assert.Equal(source.ToString(), source.Copy().ToString());
        }

        [Fact]
        public void ADCCaptureCutsWholePulses()
        {
            var capture = new ADCCapture(Source(2, 4, 6, 8, 10, 12, 14), 3, DateTime.Now, 42);
            Assert.Equal(2, capture.Pulses.Count);
            IPulse second = capture.Pulses[1];
            // Seven samples make two whole pulses of three, and the last sample is dropped. The
            // second pulse holds codes 8, 10 and 12, which convert to 3, 4 and 5.
            Assert.Equal(new[] { 3.0, 4.0, 5.0 }, Enumerable.Range(0, second.Length).Select(i => second[i]));
            Assert.Null(capture.GetPulse(2));
            Assert.Equal(2, capture.Pulses.Count());
        }

        [Fact]
        public void LegacyCaptureWrapperGivesOnePulsePerWord()
        {
            var legacy = new LegacyCapture(new uint[] { 0x5, 0x80000000 }, 7, DateTime.Now);
            var capture = new LegacyCaptureWrapper(legacy) { Metadata = new ADCCaptureMetadata(9, ReaderPosition.Unknown, null) };
            Assert.Equal(7ul, capture.UnitID);
            Assert.Equal(2, capture.Pulses.Count);
            IPulse first = capture.Pulses[0];
            Assert.Equal(32, first.Length);
            // Each word becomes a 32-sample pulse read lowest bit first, so 0x5 starts 1, 0, 1, 0,
            // and the top bit of 0x80000000 is sample 31 with value 1.0.
            Assert.Equal(new[] { 1, 0, 1, 0 }, Enumerable.Range(0, 4).Select(first.Code));
            Assert.Equal(1.0, capture.Pulses[1][31]);
        }

        [Fact]
        public void FTDIDeviceManagerReportsNewDevicesOnceAndDropsGoneOnes()
        {
            var found = new List<string>();
            var manager = new FTDIDeviceManager();
            manager.FTDIDeviceFound += node => found.Add(node.Description);
            try
            {
                // Environment variables are process-wide, so the finally block clears this one for
                // other tests.
                Environment.SetEnvironmentVariable("FTDI_DEVICES", "0x1011=Reader A;0x2022=Reader B");
                manager.RefreshDeviceList();
                manager.RefreshDeviceList();
                // The second refresh sees the same devices and raises no new found events.
                Assert.Equal(new[] { "Reader A", "Reader B" }, found);
                Environment.SetEnvironmentVariable("FTDI_DEVICES", "0x2022=Reader B");
                manager.RefreshDeviceList();
                // A device missing from the list is dropped; its LocId is the hex number before
                // the equals sign.
                Assert.Equal(0x2022u, Assert.Single(manager.Devices).LocId);
                Environment.SetEnvironmentVariable("FTDI_DEVICES", "bad=Reader");
                Assert.Empty(manager.FindDevices());
            }
            finally
            {
                Environment.SetEnvironmentVariable("FTDI_DEVICES", null);
            }
        }
    }
}
