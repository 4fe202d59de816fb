/*
 * Tests the X-ray interface against a simulated data acquisition device chosen through the
 * NIDAQMX_DEVICES environment variable. Ready sets or clears that variable, gets the interface
 * instance, finds the device and initializes it, and expects both steps to return 0. The tests
 * check that the voltage and current set points read back only while high voltage and X-ray are
 * on, that each enable keeps the other line's state, and that the device search succeeds only for
 * one device type.
 */
using System;
using NIDAQHTX;
using Xunit;

namespace NIDAQHTX.Tests
{
    // The DAQmx stand-in simulates the USB-6001 wired to the source; NIDAQMX_DEVICES picks what is attached.
    public class NiDaqHtxTests
    {
        private static NiDaqHtx Ready(string devices = null)
        {
            // A null value removes the variable.
            Environment.SetEnvironmentVariable("NIDAQMX_DEVICES", devices);
            var htx = NiDaqHtx.GetXRayInterfaceInstance();
            Assert.Equal(0, htx.FindNiDaqDevice());
            Assert.Equal(0, htx.InitializeNiDaqMxHtx());
            return htx;
        }

        [Fact]
        public void SetPointsReadBackOnlyWhileHighVoltageIsOn()
        {
            using (var htx = Ready())
            {
                htx.SetHighVoltage(40);
                htx.SetCurrent(500);
                // Set points alone read back 0 until high voltage and X-ray are turned on.
                Assert.Equal(0.0, htx.GetHighVoltageKiloVolts());
                Assert.Equal(0.0, htx.GetGrid2Volts());
                htx.TurnHiVoltageOn();
                htx.TurnXRayOn();
                Assert.Equal(40.0, htx.GetHighVoltageKiloVolts(), 9);
                Assert.Equal(500.0, htx.GetCurrentMicroAmps(), 9);
                Assert.True(htx.GetGrid2Volts() > 0);
            }
        }

        [Fact]
        public void EachEnableRestatesTheOtherLineOnPort1()
        {
            using (var htx = Ready())
            {
                htx.SetHighVoltage(20);
                htx.SetCurrent(200);
                htx.TurnXRayOn();                           // HV still off: bit 0 stays set
                Assert.Equal(0.0, htx.GetHighVoltageKiloVolts());
                htx.TurnHiVoltageOn();                      // keeps X-ray on: port 0
                Assert.Equal(200.0, htx.GetCurrentMicroAmps(), 9);
                htx.TurnXRayOff();                          // keeps HV on: port 2
                Assert.Equal(20.0, htx.GetHighVoltageKiloVolts(), 9);
                // With X-ray off, the current reads 0 even though high voltage stays on.
                Assert.Equal(0.0, htx.GetCurrentMicroAmps());
                htx.TurnHiVoltageOff();
                Assert.Equal(0.0, htx.GetHighVoltageKiloVolts());
                Assert.False(htx.IsXRayOn() || htx.IsHighVoltageOn());
                htx.TurnHiVoltageOn();
                htx.InitializeNiDaqMxHtx();                 // starts with both off again
                Assert.Equal(0.0, htx.GetHighVoltageKiloVolts());
            }
        }

        [Theory]
        [InlineData("none", 1)]
        [InlineData("Dev1=USB-6009", 1)]
        [InlineData("Dev1=USB-6009;Dev2=USB-6001", 0)]
        public void FindsOnlyAUsb6001(string devices, int expected)
        {
            Environment.SetEnvironmentVariable("NIDAQMX_DEVICES", devices);
            try
            {
                using (var htx = NiDaqHtx.GetXRayInterfaceInstance())
                    Assert.Equal(expected, htx.FindNiDaqDevice());
            }
            finally
            {
                Environment.SetEnvironmentVariable("NIDAQMX_DEVICES", null);
            }
        }
    }
}
