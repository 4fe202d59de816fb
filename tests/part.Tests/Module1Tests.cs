/*
 * Acts as the native host of Module1's exported entry points against simulated IVIS devices. A
 * class fixture starts the simulation and records the status codes the gates return before any
 * device exists, and for the I/O device initialized before its pipes exist. The fixture then
 * connects all five devices, and disconnects them on dispose. The tests share that connected
 * fixture and check that motor, system, temperature, X-ray and I/O calls read back what they set,
 * and that the I/O connection status follows disconnect and connect.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace part.Tests
{
    /// <summary>
    /// Plays the native host: starts stubs/instrument with the five IVIS devices, notes what the
    /// gates answer before any device exists, then connects the five devices through Module1.
    /// </summary>
    public sealed unsafe class HostFixture : IDisposable
    {
        private readonly Process m_standIn;
        public int[] BeforeConnect;

        public HostFixture()
        {
            // The callback's calls run while no device is connected, which lets it record the
            // answers given before connecting.
            m_standIn = IVISDevices.Tests.IvisStandIn.Start(() =>
            {
                BeforeConnect = new int[] { (int)Module1.MotorGetConnectionStatus(null), (int)Module1.MotorSetSpeed(null, 1, 100, 1),
                    (int)Module1.MotorMoveAbsolute(null, 1, 100), (int)Module1.XRayGetConnectionStatus(null), 0 };
                // Initialized while its pipes do not exist yet: the I/O device is not connected.
                IVISDevices.DAIOInterface.CreateOnlyInstance();
                Module1.IOInitialize(null);
                // Index 4 is filled after IOInitialize, so it holds the answer of an I/O device
                // that is initialized but not connected.
                BeforeConnect[4] = (int)Module1.IOSetPort(null, 1, true);
            });
            // If any connect fails, Dispose stops the simulation before the exception leaves the
            // constructor. A fixture whose constructor threw is never handed back to be disposed.
            try
            {
                Assert.Equal(Status.Ok, Module1.SystemConnect(null));
                Assert.Equal(Status.Ok, Module1.MotorConnect(null));
                Assert.Equal(Status.Ok, Module1.IOConnect(null));
                Assert.Equal(Status.Ok, Module1.TemperatureConnect(null));
                Assert.Equal(Status.Ok, Module1.XRayConnect(null));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Every device is disconnected before the simulation process is stopped.
            Module1.SystemDisconnect(null);
            Module1.MotorDisconnect(null);
            Module1.IODisconnect(null);
            Module1.TemperatureDisconnect(null);
            Module1.XRayDisconnect(null);
            IVISDevices.Tests.IvisStandIn.Stop(m_standIn);
        }
    }

    public unsafe class Module1Tests : IClassFixture<HostFixture>
    {
        private readonly HostFixture m_host;

        public Module1Tests(HostFixture host)
        {
            m_host = host;
        }

        [Fact]
        public void MotorMovesHomesAndReportsPositionWithinOneRevolution()
        {
            Assert.Equal(Status.Ok, Module1.MotorSetSpeed(null, 1, 2000, 1));
            Assert.Equal(2000, Module1.MotorGetSpeed(null, 1, 1));
            Assert.Equal(Status.Ok, Module1.MotorMoveAbsolute(null, 1, 1030));
            Assert.Equal(Status.Ok, Module1.MotorStartMany(null, 2, 5000));
            int steps;
            // The last argument folds the position. With 0 the raw 1030 steps come back, and with
            // 400 the result is 1030 - 2 * 400 = 230.
            Assert.Equal(Status.Ok, Module1.MotorGetPosition(null, 1, &steps, false, 0));
            Assert.Equal(1030, steps);
            Assert.Equal(Status.Ok, Module1.MotorGetPosition(null, 1, &steps, false, 400));
            Assert.Equal(230, steps);
            Assert.Equal(Status.Ok, Module1.MotorHome(null, 2, 5000));
            // After homing, the folded position is 0.
            Assert.Equal(Status.Ok, Module1.MotorGetPosition(null, 1, &steps, false, 400));
            Assert.Equal(0, steps);
        }

        [Fact]
        public void SystemPeekReadsWhatPokeWrote()
        {
            // Poke and peek use the same address, and the written value reads back unchanged.
            Module1.SystemPoke(null, 0x40, 1234);
            Assert.Equal(1234, Module1.SystemPeek(null, 0x40));
        }

        [Fact]
        public void HeaterSetPointReadsBack()
        {
            Assert.Equal(Status.Ok, Module1.TemperatureSetEnable(null, true));
            Assert.Equal(Status.Ok, Module1.TemperatureSetSetPoint(null, 37.5f));
            float setPoint;
            Assert.Equal(Status.Ok, Module1.TemperatureGetSetPoint(null, &setPoint));
            Assert.Equal(37.5f, setPoint);
        }

        [Fact]
        public void XRayVoltageAndCurrentReadBack()
        {
            // The same trailing false is passed to every set and get, and the integer reads equal
            // the float set points.
            Assert.Equal(Status.Ok, Module1.XRaySetVoltage(null, 40f, false));
            Assert.Equal(Status.Ok, Module1.XRaySetCurrent(null, 150f, false));
            int value;
            Assert.Equal(Status.Ok, Module1.XRayGetVoltage(null, &value, false));
            Assert.Equal(40, value);
            Assert.Equal(Status.Ok, Module1.XRayGetCurrent(null, &value, false));
            Assert.Equal(150, value);
        }

        [Fact]
        public void IOPortBitReadsBackAsGetIOReportsIt()
        {
            bool state;
            Assert.Equal(Status.Ok, Module1.IOSetPort(null, 3, true));
            Assert.Equal(Status.Ok, Module1.IOGetPort(null, 3, &state));
            Assert.False(state); // GetIO reports a cleared bit as true
            Assert.Equal(Status.Ok, Module1.IOSetPort(null, 3, false));
            Assert.Equal(Status.Ok, Module1.IOGetPort(null, 3, &state));
            Assert.True(state);
        }

        [Fact]
        public void DoorStatusFollowsTheIOBoardsDoor()
        {
            uint openClosed;
            // The door status follows the lock setting: 1 while the lock is enabled and 0 once it
            // is disabled.
            Assert.Equal(Status.Ok, Module1.IOEnableDoorLock(null, true));
            Assert.Equal(Status.Ok, Module1.IOGetDoorStatus(null, &openClosed));
            Assert.Equal(1u, openClosed); // closed
            Assert.Equal(Status.Ok, Module1.IOEnableDoorLock(null, false));
            Assert.Equal(Status.Ok, Module1.IOGetDoorStatus(null, &openClosed));
            Assert.Equal(0u, openClosed);
        }

        [Fact]
        public void GatesAnswer49WithoutADeviceAnd50WhenInitializedButNotConnected()
        {
            // Before any device existed: 49, except MoveAbsolute, which always answers 50; the I/O
            // device initialized without its pipes: 50.
            Assert.Equal(new[] { 49, 49, 50, 49, 50 }, m_host.BeforeConnect);

            // Only the I/O device is disconnected and then reconnected, which leaves the shared
            // fixture connected for the other tests.
            Assert.Equal(Status.Ok, Module1.IODisconnect(null));
            Assert.Equal((Status)49, Module1.IOGetConnectionStatus(null));
            Assert.Equal(Status.Ok, Module1.IOConnect(null));
            Assert.Equal(Status.Ok, Module1.IOGetConnectionStatus(null));
        }
    }
}
