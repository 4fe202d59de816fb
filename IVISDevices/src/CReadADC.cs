using System;
using System.Globalization;

using MileVia.MultiPortDevice;

namespace IVISDevices
{
    #region Command Classes

    /// <summary>
    /// Read a value from the specified ADC channel of the microcontroller.
    /// </summary>
    internal class CReadADC : CCommand
    {
        /// <summary>
        /// Construct a synchronous "READ_ADC" command for the given ADC channel.
        /// </summary>
        /// <param name="adcChannel">ADC channel number</param>
        /// <param name="calibrated">the value should contain a calibration factor</param>
        internal CReadADC(int adcChannel, bool calibrated)
            : base(true)
        {
            // The device expects 1 for a calibrated reading and 0 for a raw one, sent as the
            // second argument after the channel.
            int calValue = calibrated ? 1 : 0;
            byte[] Addition = CCommand.FromStringToByteArray(String.Format("READ_ADC {0},{1}\r", adcChannel.ToString(), calValue.ToString()));
            base.Append(Addition);
        }
        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            base.ParseReply(device, strReply);

            if (strReply != null && device as SystemDevice != null)
            {
                // Splitting on both commas and spaces and dropping empty entries makes the command
                // name the third token and the value the sixth, so a reply must have at least six
                // tokens.
                string[] parms = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                try
                {
                    if ((parms.Length >= 6) && ("READ_ADC" == parms[2]))
                    {
                        // A reply that is too short, names another command or holds a value that
                        // does not parse leaves the previous value in place, which is 0 until a
                        // reading succeeds.
                        m_adcValue = float.Parse(parms[5], CultureInfo.InvariantCulture);
                    }
                }
                catch (System.FormatException)
                {
                }
            }
        }

        internal float AdcValue { get { return m_adcValue; } }

        #region Member Variables

        private float m_adcValue;
        #endregion
    }

    #endregion

}
