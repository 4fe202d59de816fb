/*
 * Tests the reply handling of the firmware operation manager without a serial port. A hand-driven
 * wrapper records each command sent and lets the test push reply lines into the manager's receive
 * callback. Each operation must be acknowledged and, in most cases, then completed by a line
 * carrying its id and result. Busy replies, timeout replies and mismatched replies fault the task,
 * and ids wrap from 255 to 0.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace MouseSpinner.Tests
{
    /// <summary>
    /// The test's side of the serial seam: it records what is sent and feeds reply lines by hand.
    /// </summary>
    internal class ReplyFeed : IComWrapper
    {
        internal readonly List<string> Sent = new List<string>();
        internal Action<string> Reply;
        /// <summary>When set, Write answers each command as the board does, except those starting so.</summary>
        internal string Unanswered;
        private bool _open;

        public string PortName { get; set; } = "MVI-2";
        /// <summary>
        /// Opening stores the manager's receive callback, and the port counts as open only when a
        /// callback was given.
        /// </summary>
        public bool TryOpen(Action<string> dataReceivedAction = null) => _open = (Reply = dataReceivedAction) != null;
        public void Close() => _open = false;
        public bool IsOpen() => _open;
        public Exception Error => null;
        public void Dispose() => Close();
        public void Write(string command)
        {
            Sent.Add(command);
            // The operation name with its id is the text before the first comma, with the trailing
            // CR removed.
            string op = command.TrimEnd('\r').Split(',')[0];
            // With Unanswered null, nothing is answered automatically. Otherwise, commands whose
            // op starts with Unanswered get no reply.
            if (Unanswered == null || op.StartsWith(Unanswered))
                return;
            if (op == "")
                Reply("e0");
            else
            {
                // The ack echoes the op from its third character, padded to three digits, so us1
                // gives ack001. A completion line with two zero fields follows. An empty op is
                // answered with e0 instead.
                Reply("ack" + op.Substring(2).PadLeft(3, '0'));
                Reply(op + ",0,0");
            }
        }
    }

    /// <summary>
    /// The reply rules the board path rests on, fed by hand through FirmwareOperationManager(IComWrapper).
    /// </summary>
    public class ProtocolTests
    {
        private readonly ReplyFeed _board = new ReplyFeed();
        private readonly FirmwareOperationManager _manager;

        public ProtocolTests()
        {
            // Each test builds a new manager, because xUnit creates a new class instance for every
            // test.
            _manager = new FirmwareOperationManager(_board);
        }

        [Fact]
        public async Task CompletesOnItsAckThenItsCompletionLine()
        {
            var position = new GetAngularPosition();
            var task = _manager.SendCommand(position);
            // The echoed command line comes first and does not disturb the operation. The
            // operation is Acknowleged after ack001 but does not complete until ap1,0,180 carries
            // the angle.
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
            // ClearBoard takes e0 as its ack and completes without a completion line.
            _board.Reply("e0");
            Assert.True(await task);
        }

        /// <summary>
        /// Per the cases, after the ack, a home line with code 4 is a timeout and busy is an error.
        /// Before the ack, busy faults with just Busy, and a wrong line is reported against the
        /// expected ack001.
        /// </summary>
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
        public async Task ABusyReplyFaultsTheClear()
        {
            var task = _manager.SendCommand(new ClearBoard());
            _board.Reply("busy");
            Assert.Equal("Busy", (await Assert.ThrowsAsync<Exception>(() => task)).Message);
        }

        [Theory]
        [InlineData("us", "Could not set the MVI-2 step mode.")]
        [InlineData("mv", "Could not set up the MVI-2 motor.")]
        public void ASettingTheBoardDoesNotAnswerFailsInitialize(string unanswered, string message)
        {
            // Leaves the named setting unanswered, so Initialize fails with that setting's
            // message.
            _board.Unanswered = unanswered;
            Assert.False(new SpinnerControlBoard(_manager).Initialize(null, out var error));
            Assert.Equal(message, error);
        }

        [Fact]
        public async Task IdsWrapToZeroAfter255()
        {
            // These 255 sends use ids 1 to 255 and stay pending. The next send wraps to id 0, as
            // the 255th and 256th sent lines show.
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
