// Stand-in for NI-DAQmx's .NET API (NationalInstruments.DAQmx, NI's vendor SDK, not served by NuGet):
// the local system that lists the attached devices and loads them.
using System;
using System.Collections.Generic;

namespace NationalInstruments.DAQmx
{
    /// <summary>
    /// The local DAQmx system. Which devices are attached is the stand-in's own setting: the
    /// environment variable NIDAQMX_DEVICES lists them as "ID=ProductType" separated by ';'
    /// ("none" attaches none). Unset, one USB-6001 named "Dev1" is attached.
    /// </summary>
    public sealed class DaqSystem
    {
        private const string DevicesVariable = "NIDAQMX_DEVICES";
        private const string DefaultDevices = "Dev1=USB-6001";

        private static readonly DaqSystem local = new DaqSystem();

        // A loaded device keeps its outputs for as long as it stays attached.
        private readonly Dictionary<string, Device> loaded = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);

        private DaqSystem()
        {
        }

        public static DaqSystem Local
        {
            get { return local; }
        }

        public string[] Devices
        {
            get { return Attached().ConvertAll(d => d.Key).ToArray(); }
        }

        /// <summary>Throws ArgumentException when no attached device has this name.</summary>
        public Device LoadDevice(string deviceName)
        {
            var attached = Attached().Find(d => string.Equals(d.Key, deviceName, StringComparison.OrdinalIgnoreCase));
            if (attached.Key == null)
                throw new ArgumentException("Device identifier is invalid: " + deviceName, "deviceName");
            lock (loaded)
            {
                Device device;
                if (!loaded.TryGetValue(deviceName, out device) || device.ProductType != attached.Value)
                {
                    device = new Device(attached.Key, attached.Value);
                    loaded[deviceName] = device;
                }
                return device;
            }
        }

        /// <summary>The attached devices in the order the setting lists them (ID, product type).</summary>
        private static List<KeyValuePair<string, string>> Attached()
        {
            var setting = Environment.GetEnvironmentVariable(DevicesVariable) ?? DefaultDevices;
            var devices = new List<KeyValuePair<string, string>>();
            foreach (var entry in setting.Split(';'))
            {
                var parts = entry.Split('=');
                if (parts.Length == 2 && parts[0].Trim().Length > 0)
                    devices.Add(new KeyValuePair<string, string>(parts[0].Trim(), parts[1].Trim()));
            }
            return devices;
        }
    }
}
