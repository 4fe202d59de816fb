/*
 * Runs the spinner board's jobs over a real serial path against a simulated board, which a Python
 * script starts for each test under a fresh temporary root. The constructor starts that process
 * and waits for its ready line. Dispose closes the operation manager, stops the process and
 * removes the root. One test reaches the board through Hal, which finds it from the PNP_DEVICES
 * variable, and the other tests open the manager on the pipe by path.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MouseSpinner.Tests
{
    /// <summary>
    /// The board's jobs on the real serial path: Port on the pseudo-terminal of the MVI-2 stand-in
    /// (stubs/instrument, kind MVI2), with stubs/ptymodem preloaded (tests/PtyModem.targets); Hal
    /// finds it through the WMI stand-in's PNP_DEVICES, the rule tests open it by name.
    /// </summary>
    [Collection("PNP_DEVICES")]
    public class BoardTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "mvi2-" + Guid.NewGuid().ToString("N"));
        private readonly Process _standIn;
        private FirmwareOperationManager _manager;

        public BoardTests()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until it finds the folder that holds
            // stubs/instrument.
            while (!File.Exists(Path.Combine(dir, "stubs/instrument/instrument.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            _standIn = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                Path.Combine(dir, "stubs/instrument/instrument.py") + " --root " + _root + " board=MVI2")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the process prints ready, so its pipes exist before any test opens
            // them.
            Assert.Equal("ready", _standIn.StandardOutput.ReadLine());
        }

        private SpinnerControlBoard OpenBoard()
        {
            // The manager is kept in a field so that Dispose can close it before the process is
            // stopped.
            _manager = new FirmwareOperationManager(Path.Combine(_root, "board_in_pipe"));
            return new SpinnerControlBoard(_manager);
        }

        public void Dispose()
        {
            _manager?.Dispose();
            // Sends SIGTERM through kill so the script exits on its own. The Delete below is not
            // recursive, so it succeeds only once the root is empty.
            Process.Start("kill", "-TERM " + _standIn.Id).WaitForExit();
            _standIn.WaitForExit(5000);
            Directory.Delete(_root);
        }

        [Fact]
        public void HalRunsTheJobsOnTheBoardItFinds()
        {
            // The device name carries the pipe path in parentheses, and Hal is expected to find
            // the board from it.
            Environment.SetEnvironmentVariable("PNP_DEVICES", "Mouse Spinner Control (" + Path.Combine(_root, "board_in_pipe") + ")=0");
            var hal = new Hal(out var error);
            Assert.True(hal.IsConnected(), error);
            Assert.True(hal.Initialize("SM=4:HC=100:RC=400", out error), error);
            Assert.True(hal.TryRotateTo(120, out error), error);
            // Rotating to the angle the table already holds must still succeed.
            Assert.True(hal.TryRotateTo(120, out error), error);
            Assert.True(hal.TryHome(out error), error);
            Assert.True(hal.Abort(out error), error);
            // Abort leaves Hal disconnected.
            Assert.False(hal.IsConnected());
            // Reconnecting is a new Hal on the same line; the closed port's reader must not take its replies.
            for (int i = 0; i < 12; i++)
            {
                // Twelve rounds, each with a new Hal. The angles start at 30 and step by 40 modulo
                // 360, so for example i = 9 gives 390 % 360 = 30.
                hal = new Hal(out error);
                Assert.True(hal.IsConnected(), error);
                Assert.True(hal.Initialize("SM=4:V=5000", out error), i + ": " + error);
                Assert.True(hal.TryRotateTo((ushort)((30 + 40 * i) % 360), out error), i + ": " + error);
                Assert.True(hal.Abort(out error), error);
            }
        }

        [Fact]
        public void InitializeLeavesTheTableAtZero()
        {
            var board = OpenBoard();
            Assert.True(board.Initialize("SM=4:HC=100:RC=400", out var error), error);
            board.RotateTo(120);
            // Running Initialize again after a move must bring the reported angle back to 0.
            Assert.True(board.Initialize("SM=4:HC=100:RC=400", out error), error);
            Assert.Equal(0u, board.GetCurrentAngle());
        }

        [Fact]
        public void ASettingTheBoardRefusesFailsInitialize()
        {
            // The board refuses V=0, and the error ends with the expected and received completion
            // lines.
            Assert.False(OpenBoard().Initialize("V=0", out var error));
            Assert.EndsWith("Command Error: Expected Completion:[mv9,0] Received Completion:[mv9,1]", error);
        }

        [Fact]
        public void AMoveReadsBackItsAngle()
        {
            // Every read must see its operation complete, however the replies are split.
            var board = OpenBoard();
            Assert.True(board.Initialize(null, out var error), error);
            // A move to 450 degrees reads back as 90, which is 450 - 360.
            board.RotateTo(450);
            for (int i = 0; i < 100; i++)
                Assert.Equal(90u, board.GetCurrentAngle());
        }
    }
}
