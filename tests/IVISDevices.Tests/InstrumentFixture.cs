using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IVISDevices;
using Xunit;

namespace IVISDevices.Tests
{
    /// <summary>
    /// Starts stubs/instrument with the five IVIS devices (under a lock file, so another test
    /// run using the same pipe names waits), then creates and connects the five singletons.
    /// </summary>
    public sealed class InstrumentFixture : IDisposable
    {
        private readonly Process m_standIn;

        public InstrumentFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/instrument/instrument.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            ProcessStartInfo start = new ProcessStartInfo("/bin/bash",
                "-c \"exec 9>/tmp/ivis-instrument.lock; flock 9; exec /usr/bin/python3 stubs/instrument/instrument.py " +
                "SystemDevice=SystemDevice MotorDevice=MotorDevice DAIO=DAIO Temperature=Temperature XRay=XRay\"");
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            m_standIn = Process.Start(start);
            try
            {
                Assert.Equal("ready", m_standIn.StandardOutput.ReadLine());
                SystemDevice.CreateOnlyInstance();
                MotorInterface.CreateOnlyInstance();
                DAIOInterface.CreateOnlyInstance();
                TemperatureInterface.CreateOnlyInstance();
                XRayInterface.CreateOnlyInstance();
                foreach (IDeviceBase device in Devices)
                {
                    // Connect waits about 5 s; a lost IDN reply is retried by the port's 10 s idle timer.
                    Assert.True(device.Connect() || device.Connect() || device.Connect() || device.Connect() || device.Connect(),
                        device.GetName() + " did not connect");
                    device.Initialize(true);
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public static IDeviceBase[] Devices
        {
            get
            {
                return new IDeviceBase[] { SystemDevice.GetSystemDeviceInstance(), MotorInterface.GetMotorInterfaceInstance(),
                    DAIOInterface.GetDAIOInterfaceInstance(), TemperatureInterface.GetTemperatureInterfaceInstance(),
                    XRayInterface.GetXRayInterfaceInstance() };
            }
        }

        /// <summary>Polls cond every 50 ms for up to ms milliseconds.</summary>
        public static bool Within(int ms, Func<bool> cond)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); !cond(); Thread.Sleep(50))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        public void Dispose()
        {
            foreach (IDeviceBase device in Devices)
                if (device != null)
                    device.Disconnect();
            Process.Start("kill", "-TERM " + m_standIn.Id).WaitForExit();
            m_standIn.WaitForExit(5000);
        }
    }

    [CollectionDefinition("instrument")]
    public class InstrumentCollection : ICollectionFixture<InstrumentFixture>
    {
    }
}
