using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace MouseSpinner
{
    /// <summary>
    /// This class manages the execution of FirmwareOperation objects by building the 
    /// serial communication infrastructure to allow .Net async network style programming
    /// to be applied to Serial port communcations.
    /// </summary>
    internal class FirmwareOperationManager : IDisposable
    {
        private readonly IComWrapper _commPort;
        
        /// <summary>
        /// Only one operation is tracked at a time; a new send replaces the previous one.
        /// </summary>
        private FirmwareOperation _pendingOperation;
        /// <summary>
        /// IDs cycle from 1 to 255 and then to 0.
        /// </summary>
        private const int MaxOperation = 255;
        private int _currentOperation = 0;
        /// <summary>
        /// Log of every sent and received line; it is never trimmed.
        /// </summary>
        private readonly List<string> _lineLog = new List<string>();

        /// <summary>
        /// Create a firmware operation manager connected to the input control port.
        /// </summary>
        /// <param name="commPort">Comm port into the control board</param>
        internal FirmwareOperationManager(string commPort)
        {
            _commPort = new Port(){PortName = commPort};
            // Throws instead of returning false, so a failed open ends construction.
            if (!_commPort.TryOpen(ParseResponse))
                throw new Exception("Unable to Open Comm Port " + commPort);
                
        }

        internal FirmwareOperationManager(IComWrapper port)
        {
            _commPort = port;
            if (!_commPort.TryOpen(ParseResponse))
                throw new Exception("Unable to Open Comm Port " + _commPort.PortName);
        }

        /// <summary>
        /// Determine if the Com port has been opened already
        /// </summary>
        /// <returns>True if the port is open and ready for communication with the control board</returns>
        public bool IsOpen()
        {
            return _commPort != null && _commPort.IsOpen();
        }

        /// <summary>
        /// Simply rolls over the operation ID
        /// </summary>
        /// <returns>Returns the next unique id for in OK controller communication.</returns>
        private int GetNextOperation()
        {
            _currentOperation++;
            if (_currentOperation > MaxOperation)
                _currentOperation = 0;
            return _currentOperation;
        }
        /// <summary>
        /// Send an operation via com port to the control board.
        /// 
        /// This function links the object to this management object, gets an operation ID and
        /// sets the job off in motion.
        /// </summary>
        /// <param name="command">A command object binds the command concepts to the com port</param>
        /// <returns>Use the returned task to wait for the operation tp be completed</returns>
        internal Task<bool> SendCommand(FirmwareOperation command)
        {
            // Responses arriving after this point go to the new operation, even if the previous
            // one was still waiting.
            _pendingOperation = command;
            _pendingOperation.Manager = this;
            // The ID must be set before Command is read, because it is formatted into the string.
            command.CommandId = GetNextOperation();
            _lineLog.Add("Tx:" + command.Command);
            _commPort.Write(command.Command);
            return command.FireCommand();
        }
        /// <summary>
        /// This function is called by the com port to inject response strings into the operation objects
        /// </summary>
        /// <param name="response">The data string from the com port</param>
        private void ParseResponse(string response)
        {
            _lineLog.Add("Rx:" + response);
            // Lines arriving before any command is sent are logged and otherwise dropped.
            _pendingOperation?.ParseResponse(response);
        }
        /// <summary>
        /// Simple close the com port and release it's resources
        /// </summary>
        public void Dispose()
        {
            _commPort?.Dispose();
        }

        /// <summary>
        /// Closes the port rather than sending a stop; any close failure is rethrown with the port
        /// name.
        /// </summary>
        public void Abort()
        {
            try
            {
                _commPort.Close();
            }
            catch
            {
                throw new Exception("Unable to Abort Comm Port " + _commPort.PortName);
            }
        }
    }
}
