using System.Collections.Generic;
using IxteLor.DataSource;

namespace IxteLor.RFID.Capture
{
    /// <summary>
    /// Pulses of a legacy (Lite9) capture: one pulse per captured 32-bit word, whose samples are
    /// the word's bits from bit 0 up, each 0 or 1.
    /// </summary>
    public class LegacyPulseList : List<IPulse>, IPulseList
    {
        private const int BitsPerWord = 32;

        public LegacyPulseList(IList<uint> words)
        {
            foreach (uint word in words)
            {
                var bits = new int[BitsPerWord];
                for (int i = 0; i < BitsPerWord; i++)
                    bits[i] = (int)((word >> i) & 1);
                Add(new LegacyPulse(bits));
            }
        }

        private class LegacyPulse : DataSource.DataSource, IPulse
        {
            public LegacyPulse(int[] bits) : base(bits, LinearConversion.Identity, new TrivialTimeSource(1.0, bits.Length))
            {
            }
        }
    }
}
