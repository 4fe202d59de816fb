/*
 * Each pulse is a start-to-end span over the capture's data.
 */
namespace IxteLor.RFID.Capture
{
    public class Pulse : DataSourceSubsequence, IPulse
    {
        public Pulse(ADCCapture adcCapture, int start, int end) : base(adcCapture.Data, start, end)
        {
        }
    }
}
