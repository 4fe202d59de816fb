using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace MouseSpinner.Tests
{
    /// <summary>
    /// The test's side of the serial seam: it plays the MVI-2, by hand or (Answer) from another thread.
    /// </summary>
    internal class TestBoard : IComWrapper
    {
        internal readonly List<string> Sent = new List<string>();
        internal Action<string> Reply;
        internal bool Answer;
        private bool _open;
        private uint _angle = 123;

        public string PortName { get; set; } = "MVI-2";
        public bool TryOpen(Action<string> dataReceivedAction = null) => _open = (Reply = dataReceivedAction) != null;
        public void Close() => _open = false;
        public bool IsOpen() => _open;
        public Exception Error => null;
        public void Dispose() => Close();

        public void Write(string command)
        {
            Sent.Add(command);
            if (Answer)
                Task.Run(() => Respond(command));
        }

        private void Respond(string command)
        {
            if (command == "\r")
            {
                Reply("e0");
                return;
            }
            var m = Regex.Match(command, @"^([a-z]{2})(\d+),?([\d,]*)\r$");
            string op = m.Groups[1].Value, id = m.Groups[2].Value, value = "";
            Reply(string.Format("ack{0:000}", int.Parse(id)));
            if (op == "mm")
                _angle = uint.Parse(m.Groups[3].Value.Split(',')[1]);
            if (op == "hm")
                _angle = 0;
            if (op == "ap")
                value = "," + _angle;
            if (op == "fw")
                value = ",112";
            Reply(op + id + ",0" + value);
        }
    }

    /// <summary>
    /// The serial protocol the real board path rests on, through FirmwareOperationManager(IComWrapper).
    /// </summary>
    public class ProtocolTests
    {
        private readonly TestBoard _board = new TestBoard();
        private readonly FirmwareOperationManager _manager;

        public ProtocolTests()
        {
            _manager = new FirmwareOperationManager(_board);
        }

        [Fact]
        public void InitializeSendsTheConfigThenHomes()
        {
            _board.Answer = true;
            var board = new SpinnerControlBoard(_manager);
            Assert.True(board.Initialize("SM=4:RC=400:XX=1", out var error), error);
            Assert.Equal(new[] { "\r", "fw2,1\r", "us3,2\r", "mc4,0,200\r", "mc5,1,400\r", "ha6,5000\r", "hv7,3000\r",
                "ma8,5000\r", "mv9,3000\r", "hm10,1\r" }, _board.Sent);
        }

        [Fact]
        public void EveryMoveReadsBackItsAngle()
        {
            // The board answers from another thread; each read must see its operation complete.
            _board.Answer = true;
            var board = new SpinnerControlBoard(_manager);
            for (uint degrees = 0; degrees < 360; degrees++)
            {
                board.RotateTo(degrees + 360);
                Assert.Equal(degrees, board.GetCurrentAngle());
            }
        }

        [Fact]
        public void AbortClosesThePort()
        {
            var board = new SpinnerControlBoard(_manager);
            board.Abort();
            Assert.False(board.IsConnected());
        }

        [Fact]
        public async Task CompletesOnItsAckThenItsCompletionLine()
        {
            var position = new GetAngularPosition();
            var task = _manager.SendCommand(position);
            _board.Reply("ap1");
            _board.Reply("ack001");
            Assert.Equal(FirmwareOperation.OperationState.Acknowleged, position.CurrentState);
            Assert.False(task.IsCompleted);
            _board.Reply("ap1,0,180");
            Assert.True(await task);
            Assert.Equal(FirmwareOperation.OperationState.Complete, position.CurrentState);
            Assert.Equal(180u, position.Angle);

            // With no completion line expected, the ack ends the operation.
            task = _manager.SendCommand(new ClearBoard());
            _board.Reply("e0");
            Assert.True(await task);
        }

        [Theory]
        [InlineData(true, "hm1,4", "TimeOut", "Operation TimeOut")]
        [InlineData(true, "busy", "Error", "Command Error: Busy Response Recieved.")]
        [InlineData(false, "busy", "Error", "Busy")]
        [InlineData(false, "hm1,9", "Error", "Command Error: Expected Ack:[ack001] Received Ack:[hm1,9]")]
        public async Task AFailingReplyFaultsTheOperation(bool acked, string reply, string state, string message)
        {
            var home = new HomeMotor();
            var task = _manager.SendCommand(home);
            if (acked)
                _board.Reply("ack001");
            _board.Reply(reply);
            Assert.Equal(message, (await Assert.ThrowsAsync<Exception>(() => task)).Message);
            Assert.Equal(state, home.CurrentState.ToString());
        }

        [Fact]
        public async Task IdsWrapToZeroAfter255()
        {
            for (int i = 1; i <= 255; i++)
                _ = _manager.SendCommand(new GetAngularPosition());
            var position = new GetAngularPosition();
            var task = _manager.SendCommand(position);
            _board.Reply("ack000");
            _board.Reply("ap0,0,7");
            Assert.Equal("ap255\r", _board.Sent[254]);
            Assert.Equal("ap0\r", _board.Sent[255]);
            Assert.True(await task);
            Assert.Equal(7u, position.Angle);
        }
    }
}
