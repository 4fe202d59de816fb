using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MouseSpinner.Tests
{
    /// <summary>
    /// The board's jobs on the real serial path: FirmwareOperationManager(portName) and Port on the
    /// pseudo-terminal of the MVI-2 stand-in (stubs/instrument, kind MVI2), with stubs/ptymodem
    /// preloaded (tests/PtyModem.targets).
    /// </summary>
    public class BoardTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "mvi2-" + Guid.NewGuid().ToString("N"));
        private readonly Process _standIn;
        private readonly FirmwareOperationManager _manager;
        private readonly SpinnerControlBoard _board;

        public BoardTests()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/instrument/instrument.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            _standIn = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                Path.Combine(dir, "stubs/instrument/instrument.py") + " --root " + _root + " board=MVI2")
            { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("ready", _standIn.StandardOutput.ReadLine());
            _manager = new FirmwareOperationManager(Path.Combine(_root, "board_in_pipe"));
            _board = new SpinnerControlBoard(_manager);
        }

        public void Dispose()
        {
            _manager.Dispose();
            Process.Start("kill", "-TERM " + _standIn.Id).WaitForExit();
            _standIn.WaitForExit(5000);
            Directory.Delete(_root);
        }

        [Fact]
        public void InitializeLeavesTheTableAtZero()
        {
            Assert.True(_board.Initialize("SM=4:HC=100:RC=400", out var error), error);
            _board.RotateTo(120);
            Assert.True(_board.Initialize("SM=4:HC=100:RC=400", out error), error);
            Assert.Equal(0u, _board.GetCurrentAngle());
        }

        [Fact]
        public void ASettingTheBoardRefusesFailsInitialize()
        {
            Assert.False(_board.Initialize("V=0", out var error));
            Assert.EndsWith("Command Error: Expected Completion:[mv9,0] Received Completion:[mv9,1]", error);
        }

        [Fact]
        public void AMoveReadsBackItsAngle()
        {
            // Every read must see its operation complete, however the replies are split.
            Assert.True(_board.Initialize(null, out var error), error);
            _board.RotateTo(450);
            for (int i = 0; i < 100; i++)
                Assert.Equal(90u, _board.GetCurrentAngle());
        }

        [Fact]
        public void HomesFromAnAngle()
        {
            Assert.True(_board.Initialize(null, out var error), error);
            _board.RotateTo(200);
            _board.Home();
            Assert.Equal(0u, _board.GetCurrentAngle());
        }

        [Fact]
        public void AbortClosesThePort()
        {
            Assert.True(_board.IsConnected());
            _board.Abort();
            Assert.False(_board.IsConnected());
        }
    }
}
