/*
 * Holds a 16-bit capture configuration word and exposes its source, samples-per-pulse and
 * bits-per-sample fields as bitfield properties.
 */
namespace IxteLor.IDReader.IDReaderV3
{
    internal class CaptureConf : BitfieldStruct
    {
        public CaptureConf(ushort data) : base(2)
        {
            SetULong(0, 11, data);
        }

        [Bitfield(8, 3)]
        public uint SourceSelect { get; set; }
        [Bitfield(4, 3)]
        public uint SamplesPerPulse { get; set; }
        [Bitfield(0, 4)]
        public uint BitsPerSample { get; set; }
    }
}
