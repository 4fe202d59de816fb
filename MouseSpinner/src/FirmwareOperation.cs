using System;
using System.Threading.Tasks;

namespace MouseSpinner
{
    /// <summary>
    /// A firmware operation created by the control computer for the MVI-2.
    ///
    /// All firmware operations are created with an ID (0-255) number, A command to the MVI-2,
    /// and an expected response from the MVI-2 (or an error or timeout).  When created 
    /// a firmware operation object has no knowledge of the contents of the command and 
    /// response format.  Object of this class are used for general communication with the MVI-2.
    /// 
    /// see sub classes of this class for e.g. MoveMotor
    /// </summary>
    internal abstract class FirmwareOperation
    {
        /// <summary>
        /// Possible states for the operation.
        /// </summary>
        public enum OperationState
        {
            /// <summary>
            /// Created but not sent
            /// </summary>
            Created,
            /// <summary>
            /// Sent but not acknowleged
            /// </summary>
            Sent,
            /// <summary>
            /// Acknowleged but not complete
            /// </summary>
            Acknowleged,
            /// <summary>
            /// Completed
            /// </summary>
            Complete,
            /// <summary>
            /// Timed out waiting
            /// </summary>
            TimeOut,
            /// <summary>
            /// An error occured this done 
            /// (the expected response was not what 
            /// was being looked for)
            /// </summary>
            Error,
        }
        /// <summary>
        /// Internal state of an operation.
        /// </summary>
        private OperationState _currentState = OperationState.Created;

        /// <summary>
        /// Current state of the operation.
        /// </summary>
        public OperationState CurrentState
        {
            get { return _currentState; }
            set { _currentState = value; }
        }

        /// <summary>
        /// Sets the state of the command to "Sent"
        /// </summary>
        public void CommandSent()
        {
            _currentState = OperationState.Sent;
        }

        /// <summary>
        /// Indicate the command has been acknowledged
        /// </summary>
        private void CommandAcknowledged()
        {
            _currentState = OperationState.Acknowleged;
        }

        /// <summary>
        /// True if the response parser was able to find the response it was looking for.
        /// </summary>
        private bool ResponseParsed { get; set; }
        /// <summary>
        /// Record the command as complete.  Signal the waiter that the operation is done.
        /// 
        /// Complete means a response was received that indicates completion.
        /// </summary>
        /// <param name="response">Response containing details</param>
        private void CommandComplete(string response = "")
        {
            // The parse result is stored but the task still completes true whether or not parsing
            // succeeded.
            ResponseParsed = TryParseReturnedValue(response);
            // Sets the state before completing the task, so a woken waiter sees Complete.
            _currentState = OperationState.Complete;
            _operationSource.SetResult(true);
        }

        /// <summary>
        /// Record that the CommandError happened.
        /// </summary>
        /// <param name="message">Message containing details</param>
        private void CommandError(string message)
        {
            // Both the error and busy paths fault the task, so a caller waiting on it sees an
            // AggregateException.
            _currentState = OperationState.Error;
            Error(new Exception("Command Error: " + message));
        }

        /// <summary>
        /// Record that the board was busy
        /// </summary>
        private void CommandBusy()
        {
            _currentState = OperationState.Error;
            Error(new Exception("Busy"));

        }

        /// <summary>
        /// Record that there was a time out waiting for a command.
        /// </summary>
        /// <param name="message">Message containing details</param>
        private void CommandTimeOut(string message)
        {
            _currentState = OperationState.TimeOut;
            Error(new Exception("Operation TimeOut"));
        }

        /// <summary>
        /// Derived classes set the expected ACK
        /// </summary>
        protected virtual string ExpectedAck => string.Format("ack{0:000}", _commandId);

        /// <summary>
        /// Derived class will implement to parse any embedded return values into the object.  A return values from 
        /// the firmware looks like this
        /// cmdId,error,returnValue
        /// </summary>
        /// <param name="response">Command response string</param>
        /// <returns></returns>
        protected virtual bool TryParseReturnedValue(string response)
        {
            return true;
        }
        /// <summary>
        /// Completed when the operation finishes or fails
        /// </summary>
        private readonly TaskCompletionSource<bool> _operationSource;

        /// <summary>
        /// Signals the caller that the overall operation has been completed.  Doesn't signal individual state transitions 
        /// internal to a firmware operation but more about the end of the firmware transaction.
        /// </summary>
        /// <returns>Wait on the returned task for completion of this FirmwareOperation</returns>
        public Task<bool> FireCommand()
        {
            // Completed by the response parser; faults on error or busy; a caller must use its own
            // timeout for no reply.
            return _operationSource.Task;
        }
        /// <summary>
        /// Only valid to create a FirmwareOperation derived object.
        /// </summary>
        protected FirmwareOperation()
        {
            _operationSource = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Get the complete Command string to be sent to the control board to initiate or query
        /// an operation.
        /// </summary>
        public string Command => string.Format(CmdFormat, _commandId);

        /// <summary>
        /// Provide the outbound com string with format embedded for Id and parameter values.
        /// </summary>
        protected abstract string CmdFormat { get; }
        
        /// <summary>
        /// Set by the manager before the command is sent; the completion and timeout strings depend
        /// on it.
        /// </summary>
        public int CommandId
        {
            get { return _commandId; }
            set { _commandId = value; }
        }

        /// <summary>
        /// The response to the command that indicates the command has completed
        /// </summary>
        protected abstract string ExpectedCompletion { get; }

        /// <summary>
        /// Status string when operation failed to complete.
        /// </summary>
        protected abstract string TimeoutCondition { get; }

        private int _commandId = 0;

        /// <summary>
        /// Signal a time out and an error with an exception
        /// </summary>
        /// <param name="ex"></param>
        protected virtual void Error(Exception ex)
        {
            _operationSource.SetException(ex);
        }

        /// <summary>
        /// Based on current operation state check for expected response strings from the 
        /// com port and mark state changes.
        /// </summary>
        /// <param name="response"></param>
        internal virtual void ParseResponse(string response)
        {
            switch (_currentState)
            {
                case OperationState.Created:
                case OperationState.Sent:
                    // An ack with no completion string expected finishes the operation on the
                    // spot.
                    if (response.Equals(ExpectedAck, StringComparison.OrdinalIgnoreCase))
                        //NB for some commands (length 2) this is the last response and we want to
                        // record that operation as complete
                        if (ExpectedCompletion != null)
                            CommandAcknowledged();
                        else
                            CommandComplete();
                    else
                    {
                        // An echo of the command itself is ignored.
                        if (response.Equals(Command.TrimEnd('\r'), StringComparison.OrdinalIgnoreCase))
                            return;
                        // An operation with no completion string ends only on its ack.
                        if (ExpectedCompletion != null && response.StartsWith(ExpectedCompletion, StringComparison.OrdinalIgnoreCase))
                            CommandComplete();
                        else if (response.Contains("busy"))
                            CommandBusy();
                        else
                            CommandError("Expected Ack:[" + ExpectedAck + "] Received Ack:[" +
                                         response + "]");
                    }
                    break;
                // Only the first of success, busy, timeout and mismatch applies.
                case OperationState.Acknowleged:
                    if (response.StartsWith(ExpectedCompletion, StringComparison.OrdinalIgnoreCase))
                        CommandComplete(response);
                    else if (response.Contains("busy"))
                        CommandError("Busy Response Recieved.");
                    else if (response.StartsWith(TimeoutCondition))
                        CommandTimeOut("Timeout Response Recieved:[" + TimeoutCondition + "]");
                    else
                        CommandError("Expected Completion:[" + ExpectedCompletion + "] Received Completion:[" +
                                     response + "]");
                    break;
                // Late responses after the operation finishes are ignored, so the task is never
                // completed twice.
                case OperationState.Complete:
                    break;
                case OperationState.TimeOut:
                    break;
                case OperationState.Error:
                    break;
            }
        }
        
        public FirmwareOperationManager Manager { get; set; }

    }
}
