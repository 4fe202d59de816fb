/*
 * Settings for filtering repeated decodes: whether repeats pass, the minimum delay between them,
 * and minimum repeat counts.
 */
using System;

namespace IxteLor.RFID
{
    public interface IDecodeRepeatFilter
    {
        bool AllowRepeatReads { get; set; }

        TimeSpan MinimumRepeatDelay { get; set; }

        double MinimumRepeatDelaySeconds { get; set; }

        uint MinRepeatCount { get; set; }

        uint MinRepeatCountLegacy { get; set; }
    }
}
