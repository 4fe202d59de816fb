using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using IxteLor.Checksum;
using IxteLor.IDReader;
using IxteLor.IDReader.IDReaderV3;
using IxteLor.RFID;
using Xunit;

namespace IxteLor.IDReader.Tests
{
    /// <summary>
    /// The rules the reading job rests on, fed with words and frames made here.
    /// </summary>
    public class DecodeRuleTests
    {
        const ushort Flag = IDReaderPacketParser.StreamFrameFlag, Escape = IDReaderPacketParser.Escape;

        // Device time stamp (DateTime ticks / 256) sent by the time-stamp packets below.
        const ulong Stamp = 0x0008DC001234FFFF;

        static DateTime At(ushort lowWord)
        {
            return new DateTime((long)(((Stamp & ~0xFFFFUL) | lowWord) << 8));
        }

        /// <summary>A frame as the reader sends it: flag, escaped words, their CRC16, flag.</summary>
        static IEnumerable<ushort> Frame(bool goodCrc, params ushort[] words)
        {
            var crc = new CRC16Calculator();
            var frame = new List<ushort> { Flag };
            foreach (ushort w in words)
            {
                crc.PutUShort(w);
            }
            foreach (ushort w in words.Concat(new[] { (ushort)(goodCrc ? crc.CRC : ~crc.CRC) }))
            {
                frame.AddRange(w == Flag || w == Escape ? new[] { Escape, (ushort)(w ^ IDReaderPacketParser.Flip) } : new[] { w });
            }
            frame.Add(Flag);
            return frame;
        }

        static ushort[] TimeStampUpdate()
        {
            return new[] { (ushort)(0xE000 | (Stamp >> 48)), (ushort)(Stamp >> 32 & 0xFFFF), (ushort)(Stamp >> 16 & 0xFFFF), (ushort)(Stamp & 0xFFFF) };
        }

        [Fact]
        public void V3FramesGiveDecodeAndRepeatPackets()
        {
            var decodes = new List<DecodePacket>();
            var repeats = new List<DecodeRepeatPacket>();
            var errors = new List<string>();
            int stamps = 0;
            var decodeParser = new DecodePacketParser(decodes.Add, repeats.Add, () => stamps++);
            var parser = new IDReaderPacketParser();
            // Receivers as IDReaderDeviceV3 registers them.
            parser.RegisterReceiver(0, decodeParser);
            parser.RegisterReceiver(224, decodeParser.TimeStampUpdateReceiver);
            parser.RegisterReceiver(4064, decodeParser.RepeatPacketParser);
            parser.SetErrorInterceptor((message, ex) => errors.Add(message));

            // A time-stamp update, then a legacy decode whose time word is the escaped flag value,
            // then a coded 20-bit decode with its two ID words, low word first.
            parser.TestParse(Frame(true, TimeStampUpdate()));
            parser.TestParse(Frame(true, 0x0000, Flag, 0x0123, 0x0041, 0x0002, 0x2345, 0x000A));
            // A repeat packet of a 12-bit coded ID ended by its zero word; one without the zero
            // word ends with its frame, and is dropped when that frame's CRC is bad.
            parser.TestParse(Frame(true, 0xFE02, 0x0100, 0x0005, 0x0004, 0x4003, 0x0000));
            parser.TestParse(Frame(false, 0xFE02, 0x0200, 0x0006, 0x0007));
            parser.TestParse(Frame(true, 0xFE02, 0x0300, 0x0008, 0x0009));

            Assert.Equal(1, stamps);
            Assert.Equal(new[] { 291UL, 735045UL }, decodes.Select(LogicalIDCalculator.PhysicalToLogical));
            Assert.Equal(new[] { At(Flag), At(0x0002) }, decodes.Select(p => p.TimeStamp));
            Assert.True(decodes.All(p => p.Header.GoodDecode));

            Assert.Equal(new[] { 5UL, 8UL }, repeats.Select(p => p.ID));
            Assert.Equal(IDType.CodedPChip12, repeats[0].IDType);
            Assert.Equal(At(0x0100), repeats[0].TimeStamp);
            Assert.Equal(new uint[] { 4, 3 }, repeats[0].RepeatWords.Select(w => w.RepeatCount));
            Assert.Equal(1u, repeats[0].RepeatWords[1].DecoderID);
            Assert.StartsWith("Bad CRC", Assert.Single(errors));
        }

        [Fact]
        public unsafe void BadCrcLogsOnlyTheWordsOfItsBuffer()
        {
            var log = new log4net.Appender.MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(log);
            var parser = new IDReaderPacketParser();
            parser.RegisterReceiver(224, new DecodePacketParser(p => { }, p => { }, () => { }).TimeStampUpdateReceiver);

            // One buffer holding a frame with a bad CRC; the words behind it are not the buffer's.
            ushort[] words = Frame(false, TimeStampUpdate()).Concat(Enumerable.Repeat((ushort)0xBEEF, 16)).ToArray();
            fixed (ushort* p = words)
            {
                parser.HandleReadData((byte*)p, (uint)(words.Length - 16) * 2);
            }

            Assert.Contains(log.GetEvents(), e => e.RenderedMessage.StartsWith("Bad CRC"));
            Assert.DoesNotContain(log.GetEvents(), e => e.RenderedMessage.Contains("BEEF"));
        }

        [Fact]
        public unsafe void V1DecodeWordsAreReadOnceEachUnderTheRepeatFilter()
        {
            // The decode handler only needs the device for its read event.
            var device = (IDReaderDeviceV1)FormatterServices.GetUninitializedObject(typeof(IDReaderDeviceV1));
            GC.SuppressFinalize(device);
            var reads = new List<IIDRead>();
            device.MTIDRead += (d, read) => reads.Add(read);
            var handler = new IDReaderDecodeHandlerV1(device, null);

            // Legacy IDs need 3 sightings; a chip that comes back after another one was reported
            // needs 3 again, and a time word (tag bit 23) is no read.
            uint[] words = { 5, 5, 5, 5, 7, 0x00800123, 7, 7, 5, 5, 5 };
            fixed (uint* p = words)
            {
                handler.DecodeHandler((byte*)p, (uint)words.Length * 4);
            }

            Assert.Equal(new ulong[] { 5, 7, 5 }, reads.Select(r => r.ID));
            Assert.True(reads.All(r => r.Repeat == 3));
        }

        [Fact]
        public void RepeatFilterReportsAgainOnlyAfterTheDelay()
        {
            var reads = new List<PChipRead>();
            var filter = new DecodeHandlerBase(reads.Add);
            foreach (double ms in new[] { 0.0, 10, 20, 500, 1020, 1500, 2020 })
            {
                filter.TrackRead(2000, ms, 1);
            }
            filter.AllowRepeatReads = false;
            filter.TrackRead(2000, 9000, 1);

            Assert.Equal(new long[] { 20, 1020, 2020 }, reads.Select(r => r.Time.Ticks / TimeSpan.TicksPerMillisecond));
        }

        [Fact]
        public void RepeatFilterKeepsTheCountsOfTwoAlternatingChips()
        {
            var reads = new List<PChipRead>();
            var filter = new DecodeHandlerBase(reads.Add);
            // Each chip reaches its third sighting while the other one is the second-to-last.
            foreach (ulong id in new ulong[] { 5, 5, 7, 5, 7, 7 })
            {
                filter.TrackRead(id, 0, 1);
            }

            Assert.Equal(new ulong[] { 5, 7 }, reads.Select(r => r.ID));
        }

        [Fact]
        public void LogicalIDsMapToTypedPhysicalIDsBothWays()
        {
            var cases = new[]
            {
                Tuple.Create(IDType.LegacyPChip500, 1023UL, 1023UL),
                Tuple.Create(IDType.CodedPChip12, 0UL, 1024UL),
                Tuple.Create(IDType.CodedPChip16, 65535UL, 70655UL),
                Tuple.Create(IDType.CodedPChip28, 1UL, 17896449UL),
                Tuple.Create(IDType.CodedPChip32, 4294967295UL, 4581299199UL),
            };
            foreach (var c in cases)
            {
                IDType type;
                ulong physical;
                Assert.Equal(c.Item3, LogicalIDCalculator.PhysicalToLogical(c.Item1, c.Item2));
                Assert.True(LogicalIDCalculator.LogicalToPhysical(c.Item3, out type, out physical));
                Assert.Equal(Tuple.Create(c.Item1, c.Item2), Tuple.Create(type, physical));
            }

            IDType none;
            ulong nothing;
            Assert.False(LogicalIDCalculator.LogicalToPhysical(4581299200UL, out none, out nothing));
            Assert.ThrowsAny<Exception>(() => LogicalIDCalculator.PhysicalToLogical(IDType.CodedPChip12, 4096));
            Assert.Throws<ArgumentOutOfRangeException>(() => LogicalIDCalculator.PhysicalToLogical(IDType.Unknown, 1));
        }

        [Fact]
        public void RegistersCarryTheirFieldsInTheirBits()
        {
            var features = new DeviceFeaturesReadRegister();
            features.Value = 0x00103021;
            Assert.True(features.DeviceUnlocked);
            Assert.Equal(3, features.MajorVersion);
            Assert.Equal(2, features.MinorVersion);
            Assert.Equal(1u, features.HardwareConfig);

            var blockRead = new CsrWriteRegBlockRead(16);
            blockRead.Count = 512;
            blockRead.State = BlockReadState.Capture;
            blockRead.Enable = true;
            Assert.Equal(0x80010200u, blockRead.Value);
            blockRead.State = BlockReadState.Decode;
            Assert.Equal(0x80000200u, blockRead.Value);

            // The flags StartLaser turns on, then the three StopLaser turns off.
            var laser = new CsrWriteRegFeatures(1);
            laser.EnableDigitalPowerSync = laser.EnableAmpPowerSync = laser.EnableLaserModulation = true;
            laser.EnableDCDC5VPower = laser.EnablePreampPower = laser.EnableLaserPower = true;
            Assert.Equal(0x30008700u, laser.Value);
            laser.EnableLaserPower = laser.EnablePreampPower = laser.EnableDCDC5VPower = false;
            Assert.Equal(0x30000100u, laser.Value);
            Assert.False(laser.EnableLaserPower);
        }
    }
}
