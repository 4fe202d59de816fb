/*
 * Capture selections for pulsing features; value 2 has no member.
 */
namespace IxteLor.IDReader
{
    internal enum PulsingFeaturesEnum : uint
    {
        SelectCapturePulsing = 0u,
        SelectCaptureDecodeData = 1u,
        SelectCaptureTuning = 3
    }
}
