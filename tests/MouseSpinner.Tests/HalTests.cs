/*
 * Tests Hal's connect, initialize, rotate, home and abort jobs against the board emulator, and the
 * errors it gives when no matching device is listed. xUnit builds a new test class, and so a new
 * Hal, for each test. The PNP_DEVICES collection keeps these tests from running in parallel with
 * other tests in that collection.
 */
using System;
using Xunit;

namespace MouseSpinner.Tests
{
    /// <summary>
    /// The jobs of Hal, run on the board's own emulator.
    /// </summary>
    [Collection("PNP_DEVICES")]
    public class HalTests
    {
        private readonly Hal _hal;
        private string _error;

        /// <summary>
        /// xUnit runs this constructor before every test, so each test starts with an emulated Hal
        /// and the connection message it wrote to _error.
        /// </summary>
        public HalTests()
        {
            _hal = new Hal(out _error, emulation: true);
        }

        [Fact]
        public void Connects()
        {
            Assert.True(_hal.IsConnected());
            Assert.Equal(string.Empty, _error);
        }

        [Fact]
        public void Initializes()
        {
            Assert.True(_hal.Initialize("SM=4:HC=100:RC=400", out _error), _error);
        }

        [Fact]
        public void HomesFromAnAngle()
        {
            Assert.True(_hal.TryRotateTo(45, out _error), _error);
            Assert.True(_hal.TryHome(out _error), _error);
        }

        [Fact]
        public void ReadsTheAngleBackAfterAMove()
        {
            // The board wraps 370 to 10, and the read-back reports it.
            Assert.False(_hal.TryRotateTo(370, out _error));
            Assert.Equal("MVI-2 was asked to go to 370 degrees but ended up at 10 degrees.", _error);
        }

        [Fact]
        public void Aborts()
        {
            Assert.True(_hal.Abort(out _error), _error);
        }

        [Fact]
        public void WithoutTheBoardEveryJobReportsNoConnection()
        {
            // Neither a near name nor a faulted device is the board, so the jobs refuse.
            Environment.SetEnvironmentVariable("PNP_DEVICES", "Mouse Spinner Controller (COM3)=0;Mouse Spinner Control (COM7)=22");
            // The board lookup happens in this constructor, since its error comes back here, so
            // PNP_DEVICES must be set before this line.
            var hal = new Hal(out _error);
            Assert.Equal("Cannot Find Attached Control Board port: Did not find a port named 'Mouse Spinner Control'", _error);
            Assert.False(hal.IsConnected());
            // After a failed lookup, each job writes its own connection-failure message over the
            // earlier lookup error.
            Assert.False(hal.TryHome(out _error));
            Assert.Equal("MVI-2 Error, Com Port IO connection failed", _error);
        }
    }
}
