/*
 * Delegates that receive, with their sender, a finished ADC capture or a legacy pulse capture.
 */
using IxteLor.RFID.Capture;

namespace IxteLor.IDReader
{
    //
    // Capture/pulse completion delegates
    //
    internal delegate void CaptureCompletionHandler(object sender, IADCCapture adcCapture);
    internal delegate void LegacyCaptureCompletionHandler(object sender, LegacyCapture pulses);
}
