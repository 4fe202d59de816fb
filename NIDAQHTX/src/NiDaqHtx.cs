/*
 * Drives an X-ray source through a National Instruments DAQmx device. It reads high voltage, tube
 * current and Grid2 voltage from analog inputs, and writes high-voltage and current setpoints to
 * analog outputs. One digital port value carries both the X-ray and high-voltage on/off states.
 * FindNiDaqDevice must succeed first to set the device name, then InitializeNiDaqMxHtx fills the
 * channel lists that every read and write indexes into. Each I/O call builds and disposes its own
 * task, so only the two on/off flags and the channel lists persist between calls, on the single
 * instance handed out by GetXRayInterfaceInstance.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.DAQmx;

namespace NIDAQHTX
{
   public class NiDaqHtx: IDisposable
   {

        private static NiDaqHtx _xrayInterface;

        /// <summary>
        /// Each pair of factors is reciprocal, e.g. 50 kV * 0.1 = 5 V and 5 V * 10 = 50 kV.
        /// </summary>
        private const double ConvertVoltageSettingToKiloVolts = 10.0;                // X-Ray HV: 0-5 Volts, 0-50 KeV
        private const double ConvertKiloVoltsToVoltageSetting = 0.1;                 // X-Ray HV: 0-5 Volts, 0-50 KeV
        /// <summary>
        /// Example: 1000 uA / 200 = 5 V, and 5 V * 200 = 1000 uA.
        /// </summary>
        private const double ConvertMicroAmpsToVoltageSetting = (1.0 / 200.0);       // X-Ray Current: 0-5 Volts, 0-1000 uA
        private const double ConvertVoltageSettingToMicroAmps = 200.0;               // X-Ray Current: 0-5 Volts, 0-1000 uA
        /// <summary>
        /// Grid2 is only read, so it has no write factor; 5 V * 50 = 250 V.
        /// </summary>
        private const double ConvertVoltageSettingToGrid2Volts = 50.0;               // X-Ray Grid2: 0-5 Volts, 0-250 V

        /// <summary>
        /// Return codes of FindNiDaqDevice and InitializeNiDaqMxHtx, where 0 means success.
        /// </summary>
        private const int Failure = 1;
        private const int Success = 0;

        #region "Instance Variable Declarations"

        private static readonly object SyncRoot = new Object();

        private string _daqDeviceName;
        /// <summary>
        /// Filled by InitializeNiDaqMxHtx; the channel constants below are indexes into these
        /// lists. A second initialize appends again, but the earlier entries keep their indexes.
        /// </summary>
        private readonly List<string> _analogOutputChannelList = new List<string>(); // Holds list of available AO channels
        private readonly List<string> _analogInputChannelList = new List<string>(); // Holds list of available AI channels
        private readonly List<string> _digitalOutputChannelList = new List<string>();// Holds list of available DO channels

        #endregion

        #region "Constant Declarations"

        private const string LuminaHtxXRayControlDevice = "USB-6001";  // Identify the DAQ used in the HTX for XRay Control
        private const string LuminaHtxAnalogOutputChannelName = "aoChannel";
        private const string LuminaHtxDigitalOutputChannelName = "port1"; // DAQ as sink, apply voltage G1 to disable XRAY filament, 0V G1 to enable

        private const double MinimumOutputRangeVoltage = 0.0;
        private const double MaximumOutputRangeVoltage = 5.0;
        private const double MinimumInputRangeVoltage = 0.0;
        private const double MaximumInputRangeVoltage = 10.0;

        /// <summary>
        /// Index into _digitalOutputChannelList, so it selects the second digital port the device
        /// reports.
        /// </summary>
        private const int DigitalPort = 1;

        /// <summary>
        /// Each value encodes both states at once, so every write must send the full combination;
        /// that is why each Turn method looks at the other flag.
        /// </summary>
        private const int XrayOnHighVoltageOn = 0;
        private const int XrayOnHighVoltageOff = 1;
        private const int XrayOffHighVoltageOn = 2;
        private const int XrayOffHighVoltageOff = 3;

        /// <summary>
        /// Indexes into _analogInputChannelList; the output constants below index
        /// _analogOutputChannelList.
        /// </summary>
        private const int HiVoltageInputChannel = 0;
        private const int CurrentInputChannel = 1;
        private const int Grid2VoltageInputChannel = 2;

        private const int HiVoltageOutputChannel = 0;
        private const int CurrentOutputChannel = 1;


        /// <summary>
        /// These record the last commanded state and are never read back from the hardware.
        /// </summary>
        private bool _hiVoltageOn;
        private bool _xRayOn;


        #endregion


        #region "GET Routines"

        /// <summary>
        /// Example: a 2 V reading * 10 gives 20 kV.
        /// </summary>
        public double GetHighVoltageKiloVolts()
        {
            // Only one channel is in the task, so the sample array holds a single value at index
            // 0.
            var nidata = AnalogInput(HiVoltageInputChannel);
            var kiloVolts = nidata[0] * ConvertVoltageSettingToKiloVolts;   // convert from voltage to kiloVolts
            return kiloVolts;
        }

        /// <summary>
        /// Example: a 2 V reading * 200 gives 400 uA.
        /// </summary>
        public double GetCurrentMicroAmps()
        {
            var nidata = AnalogInput(CurrentInputChannel);
            var microAmps = nidata[0] * ConvertVoltageSettingToMicroAmps;   // convert from voltage to microAmp
            return microAmps;

        }

        /// <summary>
        /// Example: a 2 V reading * 50 gives 100 V.
        /// </summary>
        public double GetGrid2Volts()
        {
            var nidata = AnalogInput(Grid2VoltageInputChannel);
            var volts = nidata[0] * ConvertVoltageSettingToGrid2Volts;  // convert voltage reading to actual Grid2Voltage
            return volts;
        }
        #endregion

        #region "SET Routines"

        public void SetHighVoltage(double kiloVolts)
        {
            // Example: 30 kV * 0.1 = 3 V, written on a channel configured for 0–5 V.
            var voltage = kiloVolts * ConvertKiloVoltsToVoltageSetting;  // convert KV to voltage setting
            AnalogOutput(HiVoltageOutputChannel, voltage);
        }

        public void SetCurrent(double microAmps)
        {
            // Example: 500 uA / 200 = 2.5 V.
            var voltage = microAmps * ConvertMicroAmpsToVoltageSetting;  // convert microAmps to voltage setting
            AnalogOutput(CurrentOutputChannel, voltage);
        }

        public bool IsXRayOn()
        {
            return _xRayOn;
        }

        public void TurnXRayOn()
        {
            // With HV on this writes XrayOnHighVoltageOn, keeping HV as it is. The flag is set
            // only after the write returns, so a throwing write leaves it unchanged.
            DigitalOutput(DigitalPort, _hiVoltageOn ? XrayOnHighVoltageOn : XrayOnHighVoltageOff);
            _xRayOn = true;
        }

        public void TurnXRayOff()
        {
            DigitalOutput(DigitalPort, _hiVoltageOn ? XrayOffHighVoltageOn : XrayOffHighVoltageOff);
            _xRayOn = false;
        }

        public bool IsHighVoltageOn()
        {
            return _hiVoltageOn;
        }

        public void TurnHiVoltageOn()
        {
            // Keeps the X-ray state: with X-ray off it writes XrayOffHighVoltageOn.
            DigitalOutput(DigitalPort, _xRayOn ? XrayOnHighVoltageOn : XrayOffHighVoltageOn);
            _hiVoltageOn = true;
        }

        public void TurnHiVoltageOff()
        {
            DigitalOutput(DigitalPort, _xRayOn ? XrayOnHighVoltageOff : XrayOffHighVoltageOff);
            _hiVoltageOn = false;
        }

        #endregion

        public int FindNiDaqDevice()
        {
            var found = false;
            var devs = DaqSystem.Local.Devices;
            if (devs.Length == 0)
                return (Failure);
            // Every device is checked, so a later match overwrites an earlier one. A null load
            // returns Failure at once, even if a match was already found.
            foreach (var dev in DaqSystem.Local.Devices)
            {
                var device = DaqSystem.Local.LoadDevice(dev);
                if (device == null)
                    return (Failure);
                if (device.ProductType == LuminaHtxXRayControlDevice)
                {
                    _daqDeviceName = device.DeviceID;   // constant name is "Dev1", also byte 3 of serial number
                    found = true;
                }
            }
            return (found ? Success : Failure);
        }

        public int InitializeNiDaqMxHtx()
        {
            // Relies on _daqDeviceName set by FindNiDaqDevice, so this must run after it.
            var curDevice = DaqSystem.Local.LoadDevice(_daqDeviceName); // Dev1
            _analogOutputChannelList.AddRange(curDevice.GetPhysicalChannels(PhysicalChannelTypes.AO, PhysicalChannelAccess.External));
            _analogInputChannelList.AddRange(curDevice.GetPhysicalChannels(PhysicalChannelTypes.AI, PhysicalChannelAccess.External));
            _digitalOutputChannelList.AddRange(curDevice.GetPhysicalChannels(PhysicalChannelTypes.DOPort, PhysicalChannelAccess.External));
            // Writes a known off state to the hardware and then sets the flags to match, so the
            // flags and the port agree from the start.
            DigitalOutput(DigitalPort, XrayOffHighVoltageOff);     // start with XRAY and HV OFF
            _hiVoltageOn = false;   // HV is OFF
            _xRayOn = false;       // X-RAY is OFF
            return Success;
        }

        #region "DigitalOutput"
        private void DigitalOutput(int portnumber, int portvalue)
        {
            // The using declaration disposes the task when the method returns, which frees the
            // channel for the next call.
            using var digitalWriteTask = new Task();
            digitalWriteTask.DOChannels.CreateChannel(_digitalOutputChannelList[portnumber],
               LuminaHtxDigitalOutputChannelName, ChannelLineGrouping.OneChannelForAllLines);
            digitalWriteTask.DOChannels.All.OutputDriveType = DOOutputDriveType.OpenCollector;
            var writer = new DigitalSingleChannelWriter(digitalWriteTask.Stream);
            // Passing true for autoStart makes the write happen without a separate Start call.
            writer.WriteSingleSamplePort(true, portvalue);
        }
        #endregion

        #region "AnalogInput"
        private double[] AnalogInput(int channel)
        {
            using var readADTask = new Task();
            // Single-ended channel referenced to ground over 0–10 V, twice the output range, with
            // no local channel name.
            readADTask.AIChannels.CreateVoltageChannel(_analogInputChannelList[channel], string.Empty, AITerminalConfiguration.Rse, MinimumInputRangeVoltage, MaximumInputRangeVoltage, AIVoltageUnits.Volts);
            var readADChannelReader = new AnalogMultiChannelReader(readADTask.Stream);

            // Returns one value per channel in the task, here exactly one.
            return readADChannelReader.ReadSingleSample();
        }
        #endregion

        #region "AnalogOutput"

        private void AnalogOutput(int channel, double outputData)
        {

            using var writeADTask = new Task();
            writeADTask.AOChannels.CreateVoltageChannel(_analogOutputChannelList[channel], LuminaHtxAnalogOutputChannelName, MinimumOutputRangeVoltage, MaximumOutputRangeVoltage, AOVoltageUnits.Volts);

            var writeADChannelWriter = new AnalogSingleChannelWriter(writeADTask.Stream);
            writeADChannelWriter.WriteSingleSample(true, outputData);
        }

        #endregion

        #region "XRay Interface Class"

        /// <summary>
        /// Private so that instances come only from CreateOnlyInstance.
        /// </summary>
        private NiDaqHtx()
        {
        }

        public static NiDaqHtx GetXRayInterfaceInstance()
        {
            // The null check runs outside the lock, and CreateOnlyInstance checks again before
            // constructing.
            if (_xrayInterface == null)
            {
                CreateOnlyInstance();
            }
            lock (SyncRoot)
            {         
                return _xrayInterface;
            }
        }

        public static void CreateOnlyInstance()
        {
            try
            {
                if (_xrayInterface == null)
                {
                    lock (SyncRoot)
                    {                       
                        _xrayInterface = new NiDaqHtx();
                    }
                }
            }
            catch (Exception)
            {
                // If construction throws, the field is left null, so GetXRayInterfaceInstance
                // returns null.
                _xrayInterface = null;
            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Clears only the shared reference. The next GetXRayInterfaceInstance builds a fresh
            // instance with empty channel lists, so FindNiDaqDevice and InitializeNiDaqMxHtx must
            // run again.
            _xrayInterface = null;
        }

        #endregion

    }

}
