/*
 * Checks how instrument commands turn reply text into a status, a status string, an error message
 * and parsed values, and how they format the numbers they send. Parse builds one fixed SET_VOLTAGE
 * command and feeds it a reply through the shared X-ray interface instance. The other tests hand
 * null or short replies to query commands of the motor, system and X-ray device instances. They
 * also switch the thread to a comma-decimal culture to check that floats are written and read with
 * a decimal point.
 */
using System;
using System.Globalization;
using System.Threading;
using IVISDevices;
using MileVia.MultiPortDevice;
using Xunit;

namespace IVISDevices.Tests
{
    /// <summary>
    /// xUnit runs test classes that share a collection name one after another rather than in
    /// parallel, which keeps the shared device instances and the thread culture from being touched
    /// by two tests at once.
    /// </summary>
    [Collection("instrument")]
    public class ReplyRuleTests
    {
        /// <summary>
        /// Parses against the fixed command text "SET_VOLTAGE 40,0", so every error message quotes
        /// that text. For example, the reply "RA 6 SET_VOLTAGE" still yields a message about
        /// Command "SET_VOLTAGE 40,0".
        /// </summary>
        private static IVISDevices.CCommand Parse(string reply)
        {
            byte[] text = MileVia.MultiPortDevice.CCommand.FromStringToByteArray("SET_VOLTAGE 40,0");
            IVISDevices.CCommand cmd = new IVISDevices.CCommand(ref text, true);
            cmd.ParseReply(XRayInterface.GetXRayInterfaceInstance(), reply);
            return cmd;
        }

        /// <summary>
        /// Replies have the form "RA &lt;code&gt; &lt;command&gt; [{text}]". Code 0 is expected to
        /// give success, 4 invalidParameter, 6 notHomed and 9 overLimit. Brace text replaces the
        /// status name as the status string, but the one-character "{x}" is expected to keep
        /// "Invalid Parameter", and code 9 is expected to report "Success" as its string.
        /// </summary>
        [Theory]
        [InlineData("RA 0 SET_VOLTAGE 40,0", EnumHardwareStatus.success, "Success")]
        [InlineData("RA 4 SET_VOLTAGE 40,0 {Voltage above 50 kV}", EnumHardwareStatus.invalidParameter, "Voltage above 50 kV")]
        [InlineData("RA 4 SET_VOLTAGE 40,0 {x}", EnumHardwareStatus.invalidParameter, "Invalid Parameter")]
        [InlineData("RA 6 SET_VOLTAGE", EnumHardwareStatus.notHomed, "Not Homed")]
        [InlineData("RA 9 SET_VOLTAGE", EnumHardwareStatus.overLimit, "Success")]
        public void StatusWordSetsStatusAndBraceTextOverridesItsName(string reply, EnumHardwareStatus status, string text)
        {
            IVISDevices.CCommand cmd = Parse(reply);
            Assert.Equal(status, cmd.Status);
            Assert.Equal(text, cmd.StatusString);
            // A success leaves ErrorMessage empty. Any other status builds a newline-terminated
            // message that quotes the status string and the command text.
            if (status == EnumHardwareStatus.success)
                Assert.Equal(string.Empty, cmd.ErrorMessage);
            else
                Assert.Equal("\"" + text + "\" error indicated in reply for Command \"SET_VOLTAGE 40,0\".\n", cmd.ErrorMessage);
        }

        [Fact]
        public void NoReplyIsAFailure()
        {
            // A null reply counts as a failure and produces a "No reply received" message for the
            // command.
            IVISDevices.CCommand cmd = Parse(null);
            Assert.Equal(EnumHardwareStatus.failure, cmd.Status);
            Assert.Equal("No reply received for Command \"SET_VOLTAGE 40,0\".\n", cmd.ErrorMessage);
        }

        [Fact]
        public void NoReplyMarksAQueryFailedAndAShortReplyLeavesItsValue()
        {
            MotorInterface motor = MotorInterface.GetMotorInterfaceInstance();
            // The devices array and the query rows are matched by index: row 0 goes to the motor,
            // row 1 to the system device and row 2 to the X-ray interface, so both must keep the
            // same order.
            CDebugTracerDevice[] devices = { motor, SystemDevice.GetSystemDeviceInstance(), XRayInterface.GetXRayInterfaceInstance() };
            IVISDevices.CCommand[][] queries = {
                new IVISDevices.CCommand[] { new CGetHoldingCurrent(4, false, false), new CGetRunningCurrent(4, true, false), new CGetMotorMinMaxLimits(4),
                    new CGetState(4), new CmdGetHomeSensorValue(4), new CGetMotorSpeed(4, 1), new CGetAcceleration(4, 1), new CGetDeceleration(4, 1),
                    new CGetSteppingMode(4), new CGetPosition(4) },
                new IVISDevices.CCommand[] { new CReadADC(3, true), new CGetFirmwareVersion(), new CPeek(16) },
                new IVISDevices.CCommand[] { new CmdGetVoltage(false), new CmdGetCurrent(false), new CmdGetStatus(), new CmdGetFanStatus(),
                    new CmdGetInterlockStatus(), new CmdGetKeyStatus(), new CmdGetDoorSWStatus(), new CmdGetSideDoorStatus(), new CmdGetBackDoorStatus(),
                    new CmdGetThermalSwStatus(), new CmdGetFilterWheelStatus(), new CmdGetDisArmedStatus() } };
            for (int i = 0; i < devices.Length; i++)
                foreach (IVISDevices.CCommand query in queries[i])
                {
                    // The cast gives the null literal the string type, so the reply is parsed as a
                    // missing text reply.
                    query.ParseReply(devices[i], (string)null);
                    Assert.Equal(EnumHardwareStatus.failure, query.Status);
                }

            // The replies below stop short of their value field. The full GET_CURRENT reply has a
            // fourth field, such as "4,0,0,20.500000", and the limits reply here carries only one
            // number. The four values are expected to add up to 0.
            CGetHoldingCurrent holding = new CGetHoldingCurrent(4, false, false);
            holding.ParseReply(motor, "RA 0 GET_CURRENT 4,0,0");
            CGetRunningCurrent running = new CGetRunningCurrent(4, true, false);
            running.ParseReply(motor, "RA 0 GET_CURRENT 4,1");
            CGetMotorMinMaxLimits limits = new CGetMotorMinMaxLimits(4);
            limits.ParseReply(motor, "RA 0 GET_MOTOR_MIN_MAX_LIMITS 4,-100.000000");
            Assert.Equal(0f, holding.getHoldingCurrent + running.getRunningCurrent + limits.getMinLimit + limits.getMaxLimit);
            // The velocity, acceleration and deceleration replies lack their third field, for
            // which a full reply looks like "4,1,2000.400000". All three integers are expected to
            // stay 0.
            CGetMotorSpeed speed = new CGetMotorSpeed(1, 1);
            speed.ParseReply(motor, "RA 0 GET_VELOCITY 1,1");
            CGetAcceleration accel = new CGetAcceleration(1, 1);
            accel.ParseReply(motor, "RA 0 GET_ACCELERATION 1,1");
            CGetDeceleration decel = new CGetDeceleration(1, 1);
            decel.ParseReply(motor, "RA 0 GET_DECELERATION 1,1");
            Assert.Equal(new[] { 0, 0, 0 }, new[] { speed.Speed, accel.Acceleration, decel.Deceleration });
        }

        /// <summary>
        /// Runs the job under de-DE, whose decimal separator is a comma. The finally block restores
        /// the saved culture even when an assert inside the job throws, so later tests on this
        /// thread are not affected.
        /// </summary>
        private static void InCommaCulture(Action job)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                job();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FractionsAreSentWithADecimalPointOnACommaCulture()
        {
            InCommaCulture(() =>
            {
                // Each command string ends with a carriage return. Floats are written with a
                // point, and the bool argument is written as 0 or 1, for example 40.5f and false
                // become "40.5,0".
                Assert.Equal("SET_VOLTAGE 40.5,0\r", new CmdSetVoltage(40.5f, false).CommandString);
                Assert.Equal("SET_CURRENT 100.5,1\r", new CmdSetCurrent(100.5f, true).CommandString);
                Assert.Equal("SET_VOLTAGE_CAL 1.5,0.25\r", new CmdSetVoltageCal(1.5f, 0.25f).CommandString);
                Assert.Equal("SET_CURRENT_CAL 1.5,0.25\r", new CmdSetCurrentCal(1.5f, 0.25f).CommandString);
                Assert.Equal("SET_LIGHT_PWR_LEVEL 0,1.5,0\r", new CmdSetLightPwr(0, 1.5f, false).CommandString);
                Assert.Equal("SET_TEMP_SETPOINT 37.5\r", new CmdSetTemperatureSetpoint(37.5f).CommandString);
                Assert.Equal("WRITE_DAC 1,1,2.5,1\r", new CWriteDAC(1, 1, 2.5f, true).CommandString);
                // The running-current and holding-current setters share the SET_CURRENT command.
                // They differ only in the second field, 1 for running and 0 for holding, which
                // follows the bool passed after the motor number.
                Assert.Equal("SET_CURRENT 4,1,60.5,0\r", new CSetRunningCurrent(4, true, 60.5f, false).CommandString);
                Assert.Equal("SET_CURRENT 4,0,20.5,0\r", new CSetHoldingCurrent(4, false, 20.5f, false).CommandString);
                Assert.Equal("SET_MOTOR_MIN_MAX_LIMITS 4,-0.5,1000.5\r", new CSetMotorMinMaxLimits(4, -0.5f, 1000.5f).CommandString);
            });
        }

        [Fact]
        public void FractionsInRepliesAreReadWithADecimalPointOnACommaCulture()
        {
            // The device instances are fetched before the culture switch; only the parsing runs
            // under de-DE.
            MotorInterface motor = MotorInterface.GetMotorInterfaceInstance();
            TemperatureInterface heater = TemperatureInterface.GetTemperatureInterfaceInstance();
            InCommaCulture(() =>
            {
                CmdGetTemperatureSetpoint setPoint = new CmdGetTemperatureSetpoint();
                setPoint.ParseReply(heater, "RA 0 GET_TEMP_SETPOINT 37.500000");
                Assert.Equal(37.5f, setPoint.setPoint);
                CmdReadTemperature temperature = new CmdReadTemperature();
                temperature.ParseReply(heater, "RA 0 GET_TEMP 36.250000");
                Assert.Equal(36.25f, temperature.tempValue);
                CReadADC adc = new CReadADC(3, true);
                adc.ParseReply(SystemDevice.GetSystemDeviceInstance(), "RA 0 READ_ADC 3,1,2.500000");
                Assert.Equal(2.5f, adc.AdcValue);
                CGetRunningCurrent running = new CGetRunningCurrent(4, true, false);
                running.ParseReply(motor, "RA 0 GET_CURRENT 4,1,0,60.500000");
                Assert.Equal(60.5f, running.getRunningCurrent);
                CGetHoldingCurrent holding = new CGetHoldingCurrent(4, false, false);
                holding.ParseReply(motor, "RA 0 GET_CURRENT 4,0,0,20.500000");
                Assert.Equal(20.5f, holding.getHoldingCurrent);
                CGetMotorMinMaxLimits limits = new CGetMotorMinMaxLimits(4);
                limits.ParseReply(motor, "RA 0 GET_MOTOR_MIN_MAX_LIMITS 4,-0.500000,1000.500000");
                Assert.Equal(-0.5f, limits.getMinLimit);
                Assert.Equal(1000.5f, limits.getMaxLimit);
                CGetMotorSpeed speed = new CGetMotorSpeed(4, 1);
                speed.ParseReply(motor, "RA 0 GET_VELOCITY 4,1,2000.400000");
                // Integer properties are rounded to the nearest whole number, not cut off: 2000.4
                // gives 2000, 750.6 gives 751 and 740.6 gives 741.
                Assert.Equal(2000, speed.Speed);
                CGetAcceleration accel = new CGetAcceleration(4, 1);
                accel.ParseReply(motor, "RA 0 GET_ACCELERATION 4,1,750.600000");
                Assert.Equal(751, accel.Acceleration);
                CGetDeceleration decel = new CGetDeceleration(4, 1);
                decel.ParseReply(motor, "RA 0 GET_DECELERATION 4,1,740.600000");
                Assert.Equal(741, decel.Deceleration);
            });
        }
    }
}
