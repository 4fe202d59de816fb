using System;
using System.Reflection;
using IVISDevices;
using MileVia.MultiPortDevice;
using Xunit;

namespace IVISDevices.Tests
{
    [Collection("instrument")]
    public class DeviceJobTests
    {
        /// <summary>
        /// Fetched afresh on every use, so a test always talks to the current singleton rather than
        /// a copy held from an earlier test.
        /// </summary>
        private static MotorInterface motor { get { return MotorInterface.GetMotorInterfaceInstance(); } }

        [Fact]
        public void MotorMovesToItsTargetAndReportsThePosition()
        {
            Assert.Equal(0, motor.SetSpeed(1, 1, 2000));
            Assert.Equal(2000, motor.GetSpeed(1, 1));
            Assert.Equal(0, motor.SetAcceleration(1, 1, 750));
            Assert.Equal(750, motor.GetAcceleration(1, 1));
            Assert.Equal(0, motor.SetDeceleration(1, 1, 740));
            Assert.Equal(740, motor.GetDeceleration(1, 1));

            Assert.Equal(0, motor.SetAbsPosition(1, 800));
            // Mask 2 is bit 1, which is motor 1, and 5000 is the wait in milliseconds; a return of
            // 0 means the move ended within it.
            Assert.Equal(0, motor.StartMotors(2, 5000));
            Assert.Equal(0, motor.GetState(1)); // motionDone cleared the motor's bit before the timeout
            Assert.Equal(800, motor.GetPosition(1));
            Assert.Equal(0, motor.SetRelPosition(1, -300));
            Assert.Equal(0, motor.StartMotors(2, 5000));
            // The relative move starts from 800, so 800 - 300 = 500.
            Assert.Equal(500, motor.GetPosition(1));

            // The scan moves motor 1 itself (not the start mask 1, motor 0) count times by steps.
            Assert.Equal(0, motor.StartMotorScan(1, 10, 5, 3));
            // StartMotorScan returns before the moves end, so the test polls for up to 3 s until
            // the position reaches 530, which is 30 past the 500 left by the move above.
            Assert.True(InstrumentFixture.Within(3000, () => motor.GetPosition(1) == 530));
        }

        [Fact]
        public void StartMotorsWaitsForMotor1WhenMotor10EndsFirst()
        {
            // Mask bit 0 is "Motor1" in the events, bit 9 "Motor10"; motor 9's short move ends first.
            int start = motor.GetPosition(0);
            Assert.Equal(0, motor.SetAbsPosition(0, start + 1000));
            Assert.Equal(0, motor.SetRelPosition(9, 100));
            // Shift binds tighter than |, so the mask is 1 | 512 = 513. Motor 9 only goes 100
            // while motor 0 goes 1000; reading start + 1000 below proves StartMotors did not
            // return when motor 9 finished.
            Assert.Equal(0, motor.StartMotors(1 | 1 << 9, 5000));
            Assert.Equal(start + 1000, motor.GetPosition(0));
        }

        [Fact]
        public void ADeviceThatReportsItselfReadyIsInitialized()
        {
            // Drops the fixture's connected DAIO and builds a new singleton, which is connected
            // but never given Initialize, so IsInitialized can only turn true from what the device
            // reports. Later tests get this new instance through GetDAIOInterfaceInstance.
            DAIOInterface.GetDAIOInterfaceInstance().Disconnect();
            DAIOInterface.CreateOnlyInstance();
            DAIOInterface daio = DAIOInterface.GetDAIOInterfaceInstance();
            Assert.True(daio.Connect());
            Assert.True(InstrumentFixture.Within(2000, () => daio.IsInitialized()));
            daio.SetIO(3, true);
            Assert.Equal(0, daio.GetCommandStatus());
        }

        [Fact]
        public void StopMotorsHaltsAMoveWhereItIs()
        {
            int start = motor.GetPosition(5);
            Assert.Equal(0, motor.SetAbsPosition(5, start + 1000));
            Assert.Equal(0, motor.StartMotors(1 << 5, 0)); // returns at once, the motor still moving
            // Gives the move time to begin, so the stop lands partway along it.
            System.Threading.Thread.Sleep(200);
            Assert.Equal(0, motor.StopMotors(1 << 5));
            int stopped = motor.GetPosition(5);
            Assert.Equal(0, motor.CMDStatus);
            // The bounds exclude both start and the target start + 1000, so the motor must have
            // moved and then halted before arriving.
            Assert.InRange(stopped, start + 1, start + 999);
        }

        [Fact]
        public void StartMotorsRefusesMotorsWithoutATargetAndForgetsTheTargets()
        {
            Assert.Equal(0, motor.SetAbsPosition(2, 100));
            // Mask 4 | 8 is motors 2 and 3; only motor 2 has a target, so the whole start is
            // refused.
            Assert.Equal((int)EnumHardwareStatus.overLimit, motor.StartMotors(4 | 8, 1000));
            // Motor 2 alone is now refused as well, which shows the refused start cleared motor
            // 2's target too.
            Assert.Equal((int)EnumHardwareStatus.overLimit, motor.StartMotors(4, 1000));
        }

        [Fact]
        public void HomingEndsOnHomeDoneOrOnAHomeTimeoutError()
        {
            // Mask 2 homes motor 1; a completed home leaves it at position 0 with its home sensor
            // set.
            Assert.Equal(0, motor.HomeMotors(2, 5000));
            Assert.Equal(0, motor.GetPosition(1));
            Assert.True(motor.GetHomeSensorValue(1));

            // With its limit sensors overridden motor 3 never sees home: the homeTimeout error
            // ends the wait long before the 8 s timeout, which would have returned failure.
            Assert.Equal(0, motor.OverrideMotorLimitSensors(3, true));
            Assert.Equal(0, motor.HomeMotors(8, 8000));
            // The test expects error code 40 from the device once this home has ended.
            Assert.Equal(40, motor.GetErrorCode());
            // Restores motor 3's limit sensors so later moves of motor 3 are bounded again.
            Assert.Equal(0, motor.OverrideMotorLimitSensors(3, false));
        }

        [Fact]
        public void MotorCurrentsAndLimitsReadBackAndLimitsBoundMoves()
        {
            Assert.Equal(0, motor.SetRunningCurrent(4, 60f, false));
            Assert.Equal(0, motor.SetHoldingCurrent(4, 20f, false));
            Assert.Equal(60f, motor.GetRunningCurrent(4, false));
            Assert.Equal(20f, motor.GetHoldingCurrent(4, false));

            float min = 0, max = 0;
            Assert.Equal(0, motor.SetMotorMinMaxLimits(4, -100f, 1000f));
            Assert.Equal(0, motor.GetMotorMinMaxLimits(4, ref min, ref max));
            Assert.Equal(-100f, min);
            Assert.Equal(1000f, max);
            // 5000 is above the 1000 maximum just set, so the target is refused, and CMDStatus
            // holds that same refusal.
            Assert.Equal((int)EnumHardwareStatus.outOfRange, motor.SetAbsPosition(4, 5000));
            Assert.Equal((int)EnumHardwareStatus.outOfRange, motor.CMDStatus);
            Assert.Equal(0, motor.OverrideMotorLimitSensors(4, true));
            // With the limit sensors overridden, the same 5000 target is accepted, so the override
            // also bypasses the min/max limits.
            Assert.Equal(0, motor.SetAbsPosition(4, 5000));

            Assert.Equal(0, motor.ResetMotors());
            Assert.Equal(0, motor.GetMotorMinMaxLimits(4, ref min, ref max));
            // ResetMotors changes the limits back, so the 1000 set above no longer reads back.
            Assert.NotEqual(1000f, max);
        }

        [Fact]
        public unsafe void SystemBoardRegistersDacAdcAndFirmware()
        {
            SystemDevice board = SystemDevice.GetSystemDeviceInstance();
            board.Poke(16, 255);
            Assert.Equal(255, board.Peek(16));

            board.WriteDAC(1, 1, 2.5f, true);
            Assert.Equal(2.5f, board.ReadADC(3, true));
            // The same ADC channel reads 2.5 with the flag true and 2048 with it false.
            Assert.Equal(2048f, board.ReadADC(3, false));

            char* buffer = stackalloc char[64];
            int length = board.FirmwareVersion(buffer);
            // The count FirmwareVersion returns covers one character past the text, so length - 1
            // characters must equal GetFirmwareVersion.
            Assert.Equal(board.GetFirmwareVersion(), new string(buffer, 0, length - 1));
            Assert.False(string.IsNullOrEmpty(board.GetFirmwareVersion()));
        }

        [Fact]
        public void DigitalIoLightsAndDoor()
        {
            DAIOInterface daio = DAIOInterface.GetDAIOInterfaceInstance();
            // GET_BIT 0 reads as State true, any other value as false.
            daio.SetIO(3, true);
            Assert.False(daio.GetIO(3));
            daio.SetIO(3, false);
            Assert.True(daio.GetIO(3));

            daio.SetLEDPower(DAIOInterface.eDac.innerLedDac, 1.5f, false);
            daio.SetLEDEnable(DAIOInterface.eLed.innerLed, true);
            daio.EnablePowerStrip(true);
            // Three commands in a row leave CMDStatus at 0, meaning none of them failed.
            Assert.Equal(0, daio.CMDStatus);

            // The door flag also arrives on the RD stream, where 0 means closed.
            FieldInfo streamed = typeof(DAIOInterface).GetField("bDoorStatus", BindingFlags.NonPublic | BindingFlags.Static);
            daio.EnableDoorLock(true);
            Assert.True(daio.GetDoorStatus());
            // GetDoorStatus answered at once, but the streamed copy changes only when the next RD
            // record arrives, so it is polled for up to 2 s.
            Assert.True(InstrumentFixture.Within(2000, () => (bool)streamed.GetValue(null)));
            daio.EnableDoorLock(false);
            Assert.False(daio.GetDoorStatus());
            Assert.True(InstrumentFixture.Within(2000, () => !(bool)streamed.GetValue(null)));
        }

        [Fact]
        public void RdRecordSplitAfterANoiseByteIsKept()
        {
            // A noise byte and the header in one chunk, the record's rest in the next.
            Assert.Equal(true, StreamedAfterNoise(DAIOInterface.GetDAIOInterfaceInstance(), "bDoorStatus", false, BitConverter.GetBytes(0)));
            Assert.Equal(0x7, StreamedAfterNoise(XRayInterface.GetXRayInterfaceInstance(), "xrayInterlockStatusReg", 0, BitConverter.GetBytes(0x7)));
            Assert.Equal(42.5f, StreamedAfterNoise(TemperatureInterface.GetTemperatureInterfaceInstance(), "dCurrentTemperature", 0f, BitConverter.GetBytes(42.5f)));
        }

        private static object StreamedAfterNoise(DeviceBase device, string field, object before, byte[] payload)
        {
            // ProcessRDPacket is private, so it is found by reflection on the concrete device
            // type; the target field is private static.
            MethodInfo process = device.GetType().GetMethod("ProcessRDPacket", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo value = device.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
            byte[] first = { 0x7F, (byte)'S', (byte)'D', 1, 0, 0, 0 };
            // The second chunk holds four zero bytes and then the payload, so it must be long
            // enough for both.
            byte[] second = new byte[4 + payload.Length];
            payload.CopyTo(second, 4);
            lock (device) // the device's own RD records wait meanwhile
            {
                // The field is static, so SetValue and GetValue take null as the instance.
                value.SetValue(null, before);
                process.Invoke(device, new object[] { new CPacket(null, ref first) });
                process.Invoke(device, new object[] { new CPacket(null, ref second) });
                return value.GetValue(null);
            }
        }

        [Fact]
        public void HeaterReachesItsSetPointOnTheRdStream()
        {
            TemperatureInterface heater = TemperatureInterface.GetTemperatureInterfaceInstance();
            heater.SetTemperatureSetPoint(37.5f);
            Assert.Equal(37.5f, heater.GetTemperatureSetPoint());
            heater.SetTempEnable(true);
            Assert.True(heater.GetTempEnableStatus());
            // The temperature arrives on the RD stream, so the test waits up to 5 s for it to come
            // within 0.3 of the 37.5 set point.
            Assert.True(InstrumentFixture.Within(5000, () => Math.Abs(heater.GetTemperature() - 37.5f) < 0.3f));
            // The raw thermistor reading is only checked to lie between 2 and 4094.
            Assert.InRange(heater.ReadThermistor(), 2, 4094);
            heater.SetTempEnable(false);
            Assert.False(heater.GetTempEnableStatus());
        }

        [Fact]
        public void XRaySettingsStatusAndInterlocks()
        {
            XRayInterface xray = XRayInterface.GetXRayInterfaceInstance();
            xray.SetXRayVoltage(40f, false);
            xray.SetXRayCurrent(100f, false);
            Assert.Equal(40, xray.GetXRayVoltage(false));
            Assert.Equal(100, xray.GetXRayCurrent(false));
            xray.SetXRayVoltageCal(2f, 1f);
            // The reading with the calibration applied is 81, which matches 2 × 40 + 1 for the
            // calibration just set.
            Assert.Equal(81, xray.GetXRayVoltage(true));
            // Puts back a calibration of 1 and 0, under which calibrated reads equal raw ones for
            // later tests.
            xray.SetXRayVoltageCal(1f, 0f);

            Assert.False(xray.GetFanStatus());
            xray.SetSolenoid(true);
            xray.SetXRayEnable(true);
            Assert.True(xray.GetXRayStatus());
            Assert.True(xray.GetFanStatus());
            // Interlock and armed status follow the enable asynchronously, so they are polled for
            // up to 2 s.
            Assert.True(InstrumentFixture.Within(2000, () => xray.GetInterlockStatus() && xray.GetIsArmedStatus()));

            xray.SetSolenoid(false);
            Assert.True(InstrumentFixture.Within(2000, () => !xray.GetInterlockDoorSwitchStatus()));
            // Only the door switch opened, so every other switch still reads true below while the
            // overall interlock and the X-ray status drop.
            Assert.False(xray.GetInterlockStatus());
            Assert.True(xray.GetKeyStatus() && xray.GetInterlockSideSwitchStatus() && xray.GetInterlockBackSwitchStatus()
                && xray.GetInterlockThermalSwitchStatus() && xray.GetInterlockFilterWheelSwitchStatus());
            Assert.False(xray.GetXRayStatus());
            xray.SetXRayEnable(false);
            // Disabling X-ray disarms it asynchronously, so the test polls for up to 2 s.
            Assert.True(InstrumentFixture.Within(2000, () => !xray.GetIsArmedStatus()));
        }
    }
}
