
namespace IxteLor.IDReader
{
    /// <summary>
    /// This class takes raw ADC readings from a microcontroller connected to the FX2 and calculates the actual VDD, 
    /// monitor diode power, and laser PCB temperature. Presently the microcontroller uses an LTC2444 converter and sends 
    /// the high and low bytes of its converged reading to the PC via an FX2 IOP command.
    /// </summary>
    class LaserStatsV1 : ILaserStats, System.ComponentModel.INotifyPropertyChanged
    {
        // #fields
        #region fields
        private readonly IDReaderFX2Interface fx2Interface;
        private double vdd;
        private double pcbTempDegC;
        private double monitorDiodeVolts;
        private double monitorPowerWatts;

        /// <summary>
        /// Use this interface's commands to setup iops
        /// </summary>
        /// <param name="fx2Interface"></param>
        internal LaserStatsV1(IDReaderFX2Interface fx2Interface)
        {
            this.fx2Interface = fx2Interface;
        }

        /// <summary>
        /// This value in volts (corresponding to the laser's VDD voltage) is set in
        /// <see cref="ReadLaserVdd"/>.
        /// </summary>
        public double Vdd
        {
            get { return vdd; }
        }

        /// <summary>
        /// This value in degrees Celcius (corresponding to the laser's PCB) is set
        /// in <see cref="ReadLaserPcbTemp"/>.
        /// </summary>
        public double PcbTempDegC
        {
            get { return pcbTempDegC; }
        }

        /// <summary>
        /// This value in volts (corresponding to the laser's monitor diode) is set
        /// in <see cref="ReadMonitorDiode"/>
        /// </summary>
        public double MonitorDiodeVolts
        {
            get { return monitorDiodeVolts; }
        }

        /// <summary>
        /// This value in Watts (corresponding to the laser's output power) is set
        /// in <see cref="ReadMonitorDiode"/>
        /// </summary>
        public double MonitorPowerWatts
        {
            get { return monitorPowerWatts; }
        }
        #endregion

        // #public methods
        #region Poll
        /// <summary>
        /// An aggregate poll that updates all properties.
        /// </summary>
        public void Poll()
        {
            // Each read sends its own command and handles its own failure. A failed read zeroes
            // only its own values and does not stop the reads after it.
            ReadLaserVdd();
            ReadMonitorDiode();
            ReadLaserPcbTemp();
        }
        #endregion

        // #methods-specific-to-this-class
        #region getters
        /// <summary>
        /// Sends the commands to read the VDD and sets the corresponding properties.
        /// </summary>
        public void ReadLaserVdd()
        {
            // The value must be assigned before it can be passed by ref.
            uint valueRead = 0;
            // Each count is 0.0068359375 V, which is 7/1024 V. For example, 512 counts gives 3.5
            // V.
            if (fx2Interface.IOP_READ_VDD.Execute(ref valueRead))
            {
                // Each bit corresponds to 0.0068359375 V
                // This is the Vdd value.
                vdd = 0.0068359375 * valueRead;
            }
            else
            {
                vdd = 0;
            }
        }

        /// <summary>
        /// Sends the commands to read the Monitor Diode voltage and sets the corresponding properties.
        /// </summary>
        public void ReadMonitorDiode()
        {
            // Need to query FX2 device here to get the diode voltage 
            uint valueRead = 0;
            if (fx2Interface.IOP_READ_MONITOR_DIODE.Execute(ref valueRead))
            {
                monitorDiodeVolts = 0.0028125 * valueRead;
                // The monitor diode reading maps to output power inversely. 2.88 V, which is 1024
                // counts, gives 0 W, and voltages above it give negative power. For example, 512
                // counts is 1.44 V, and 1000 * (1.44 / 5100) / 0.004 ≈ 70.6.
                monitorPowerWatts = 1000 * ((2.88 - monitorDiodeVolts) / 5100) / .004;
            }
            else
            {
                monitorDiodeVolts = 0;
                // On failure the power is forced to zero rather than computed from 0 V, which
                // would give about 141.
                monitorPowerWatts = 0;
            }
        }

        /// <summary>
        /// Sends the commands to read the laser PCB temperature and sets the corresponding properties.
        /// </summary>
        public void ReadLaserPcbTemp()
        {
            // Need to query FX2 device here to get the PCB TEMP 
            uint valueRead = 0;
            if (fx2Interface.IOP_READ_PCB_TEMP.Execute(ref valueRead))
            {

                var bitSum = ReadAdcOperation.AdcValToInt(valueRead);
                // Each unit after conversion is 0.25 °C. For example, 100 gives 25 °C.
                pcbTempDegC = 0.25 * bitSum;
            }
            else
            {
                // A failed read leaves zero, which looks the same as a genuine 0 °C reading.
                pcbTempDegC = 0;
            }
        }
        #endregion

        #region implement-INotifyPropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        #endregion

    }
}
