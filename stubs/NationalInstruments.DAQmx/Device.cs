// Stand-in for NI-DAQmx's .NET API (NationalInstruments.DAQmx, NI's vendor SDK, not served by NuGet):
// a DAQ device. A USB-6001 is simulated as it is wired here to the X-ray source's HV supply.
using System;
using System.Collections.Generic;

namespace NationalInstruments.DAQmx
{
    public sealed class Device
    {
        // Physical channels per product: AI channels, AO channels, then the lines of each DO port.
        // Other products are listed and loaded but have no channels here.
        private static readonly Dictionary<string, int[]> Layouts = new Dictionary<string, int[]>
        {
            { "USB-6001", new[] { 8, 2, 8, 4, 1 } },
        };

        // The wiring here: ao0 programs the HV supply (0-5 V for 0-50 kV) and ao1 the tube current
        // (0-5 V for 0-1000 uA). Port 1 line 0 high switches HV off, line 1 high disables the filament
        // (X-ray off). The supply's monitors come back on ai0 (0-5 V for 0-50 kV), ai1 (0-5 V for
        // 0-1000 uA) and ai2 (grid 2, 0-5 V for 0-250 V). Nothing is output while HV is off, and no
        // tube current flows while the filament is off. The other inputs are not connected.
        private const double KiloVoltsPerProgramVolt = 10.0;
        private const double KiloVoltsPerMonitorVolt = 10.0;
        private const double MicroAmpsPerProgramVolt = 200.0;
        private const double MicroAmpsPerMonitorVolt = 200.0;
        private const double Grid2VoltsPerMonitorVolt = 50.0;
        private const double Grid2SupplyVolts = 150.0;   // grid 2 bias the source holds while HV is on
        private const int HighVoltageOffLine = 0x1;
        private const int XRayOffLine = 0x2;

        private readonly int analogInputCount;
        private readonly double[] analogOutputs;
        private readonly int[] portLines;
        private readonly int[] ports;

        internal Device(string deviceID, string productType)
        {
            DeviceID = deviceID;
            ProductType = productType;
            int[] layout;
            if (!Layouts.TryGetValue(productType, out layout))
                layout = new[] { 0, 0 };
            analogInputCount = layout[0];
            analogOutputs = new double[layout[1]];
            portLines = new int[layout.Length - 2];
            Array.Copy(layout, 2, portLines, 0, portLines.Length);
            ports = new int[portLines.Length];
            for (var port = 0; port < ports.Length; port++)
                ports[port] = (1 << portLines[port]) - 1;   // lines idle high after power-up
        }

        public string DeviceID { get; private set; }

        public string ProductType { get; private set; }

        public string[] GetPhysicalChannels(PhysicalChannelTypes physicalChannelTypes, PhysicalChannelAccess physicalChannelAccess)
        {
            var channels = new List<string>();
            if ((physicalChannelTypes & PhysicalChannelTypes.AI) != 0)
                for (var i = 0; i < analogInputCount; i++)
                    channels.Add(DeviceID + "/ai" + i);
            if ((physicalChannelTypes & PhysicalChannelTypes.AO) != 0)
                for (var i = 0; i < analogOutputs.Length; i++)
                    channels.Add(DeviceID + "/ao" + i);
            if ((physicalChannelTypes & PhysicalChannelTypes.DOPort) != 0)
                for (var i = 0; i < ports.Length; i++)
                    channels.Add(DeviceID + "/port" + i);
            return channels.ToArray();
        }

        internal void WriteAnalog(int channel, double volts)
        {
            lock (ports)
                analogOutputs[channel] = volts;
        }

        internal void WritePort(int port, int value)
        {
            lock (ports)
                ports[port] = value & ((1 << portLines[port]) - 1);
        }

        /// <summary>The voltage at an analog input, from what the outputs drive through the wiring.</summary>
        internal double ReadAnalog(int channel)
        {
            lock (ports)
            {
                if (ProductType != "USB-6001" || (ports[1] & HighVoltageOffLine) != 0)
                    return 0.0;
                switch (channel)
                {
                    case 0:
                        return analogOutputs[0] * KiloVoltsPerProgramVolt / KiloVoltsPerMonitorVolt;
                    case 1:
                        return (ports[1] & XRayOffLine) != 0 ? 0.0 : analogOutputs[1] * MicroAmpsPerProgramVolt / MicroAmpsPerMonitorVolt;
                    case 2:
                        return Grid2SupplyVolts / Grid2VoltsPerMonitorVolt;
                    default:
                        return 0.0;
                }
            }
        }
    }
}
