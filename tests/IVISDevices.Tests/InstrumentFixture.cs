using System;
using System.Diagnostics;
using System.Threading;
using IVISDevices;
using Xunit;

namespace IVISDevices.Tests
{
    /// <summary>
    /// Starts stubs/instrument with the five IVIS devices, then creates and connects the five
    /// singletons.
    /// </summary>
    public sealed class InstrumentFixture : IDisposable
    {
        private readonly Process m_standIn;

        public InstrumentFixture()
        {
            m_standIn = IvisStandIn.Start();
            try
            {
                SystemDevice.CreateOnlyInstance();
                MotorInterface.CreateOnlyInstance();
                DAIOInterface.CreateOnlyInstance();
                TemperatureInterface.CreateOnlyInstance();
                XRayInterface.CreateOnlyInstance();
                foreach (IDeviceBase device in Devices)
                {
                    Assert.True(device.Connect(), device.GetName() + " did not connect");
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
                // A new array on every call holds the current singletons, so Dispose disconnects
                // whatever instance a test has left in place.
                return new IDeviceBase[] { SystemDevice.GetSystemDeviceInstance(), MotorInterface.GetMotorInterfaceInstance(),
                    DAIOInterface.GetDAIOInterfaceInstance(), TemperatureInterface.GetTemperatureInterfaceInstance(),
                    XRayInterface.GetXRayInterfaceInstance() };
            }
        }

        /// <summary>Polls cond every 50 ms for up to ms milliseconds.</summary>
        public static bool Within(int ms, Func<bool> cond)
        {
            // The condition is checked before the deadline on each round, so a true condition
            // returns at once even when ms is 0. False comes back only after a failed check past
            // the deadline.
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
            IvisStandIn.Stop(m_standIn);
        }
    }

    [CollectionDefinition("instrument")]
    public class InstrumentCollection : ICollectionFixture<InstrumentFixture>
    {
    }
}
