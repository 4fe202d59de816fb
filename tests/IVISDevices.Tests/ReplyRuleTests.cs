using IVISDevices;
using MileVia.MultiPortDevice;
using Xunit;

namespace IVISDevices.Tests
{
    [Collection("instrument")]
    public class ReplyRuleTests
    {
        private static IVISDevices.CCommand Parse(string reply)
        {
            byte[] text = MileVia.MultiPortDevice.CCommand.FromStringToByteArray("SET_VOLTAGE 40,0");
            IVISDevices.CCommand cmd = new IVISDevices.CCommand(ref text, true);
            cmd.ParseReply(XRayInterface.GetXRayInterfaceInstance(), reply);
            return cmd;
        }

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
            if (status == EnumHardwareStatus.success)
                Assert.Equal(string.Empty, cmd.ErrorMessage);
            else
                Assert.Equal("\"" + text + "\" error indicated in reply for Command \"SET_VOLTAGE 40,0\".\n", cmd.ErrorMessage);
        }

        [Fact]
        public void NoReplyIsAFailure()
        {
            IVISDevices.CCommand cmd = Parse(null);
            Assert.Equal(EnumHardwareStatus.failure, cmd.Status);
            Assert.Equal("No reply received for Command \"SET_VOLTAGE 40,0\".\n", cmd.ErrorMessage);
        }

        [Fact]
        public void MotorProfileReplyWithoutItsValueReadsZero()
        {
            MotorInterface motor = MotorInterface.GetMotorInterfaceInstance();
            CGetMotorSpeed speed = new CGetMotorSpeed(1, 1);
            speed.ParseReply(motor, "RA 0 GET_VELOCITY 1,1");
            CGetAcceleration accel = new CGetAcceleration(1, 1);
            accel.ParseReply(motor, "RA 0 GET_ACCELERATION 1,1");
            CGetDeceleration decel = new CGetDeceleration(1, 1);
            decel.ParseReply(motor, "RA 0 GET_DECELERATION 1,1");
            Assert.Equal(new[] { 0, 0, 0 }, new[] { speed.Speed, accel.Acceleration, decel.Deceleration });
        }
    }
}
