/*
 * Public entry point that drives either the serial control board or an in-memory emulator through
 * ISpinnerControlBoard. The constructor does not throw: a port that cannot be found or opened
 * leaves the board unset, with the reason in errorMessage. Initialize, TryHome, TryRotateTo and
 * Abort each check IsConnected first, then catch any exception from the board and return false
 * with its message, so callers see only a bool and a text. TryHome and TryRotateTo read the angle
 * back after moving and treat a mismatch as a failure.
 */
using System;

namespace MouseSpinner
{
    public class Hal
    {
        /// <summary>
        /// Null when the constructor failed, which makes IsConnected false and every other call
        /// report the connection error.
        /// </summary>
        private readonly ISpinnerControlBoard _board;
        /// <summary>
        /// Last angle read back from the board, in degrees; set by TryHome and TryRotateTo.
        /// </summary>
        private ulong _angle;

        /// <summary>
        /// Creates a control board object that will be used to take commands from the client and 
        /// dispatch them to the control board
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <param name="emulation"></param>
        public Hal(out string errorMessage, bool emulation = false)
        {
            errorMessage = string.Empty;
            // Any failure here, including a port that cannot be found or opened, is caught below,
            // so the caller gets an object without a board and a message instead of an exception.
            try
            {
                if (emulation)
                {
                    _board = new SpinnerControlBoardEmulator();
                }
                else
                {
                    string portName;
                    //Find the port name for the mouse spinner 
                    if (!PortFinder.TryGetMouseSpinnerPort(out portName, out errorMessage))
                        throw new Exception("Cannot Find Attached Control Board port: " + errorMessage);

                    // The manager opens the port in its constructor and throws if it cannot, which
                    // lands in the catch below.
                    FirmwareOperationManager operationManager = new FirmwareOperationManager(portName);
                    _board = new SpinnerControlBoard(operationManager);
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Is the client in contact with the control board
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            try
            {
                if (_board != null&& _board.IsConnected())
                    return true;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Connect to the control board over the serial port and initialize the board for motor control
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public bool Initialize(string config, out string errorMessage)
        {
            try
            {
                if (IsConnected())
                {
                    errorMessage = "Could not connect to MVI-2 control board.";
                    return _board == null || _board.Initialize(config, out errorMessage);
                }
                errorMessage = "MVI-2 Error, Com Port IO connection failed";
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return false;
        }

        public bool TryHome(out string errorMessage)
        {
            try
            {
                if (IsConnected())
                {
                    errorMessage = string.Empty;
                    _angle = _board.GetCurrentAngle();
                    // Already at zero, so homing is skipped and no motion command is sent.
                    if (_angle == 0)
                        return true;
                    _board.Home();
                    _angle = _board.GetCurrentAngle();
                    // Homing is verified by a fresh angle read; for example, a reading of 3 raises
                    // SpinnerHardwareException, whose message becomes errorMessage.
                    if (_angle != 0)
                        throw new SpinnerHardwareException(string.Format(
                            "Expected the MVI-2 to be at zero degrees but found it at {0} degrees.", _angle));
                    return true;
                }
                errorMessage = "MVI-2 Error, Com Port IO connection failed";
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return false;
        }

        public bool TryRotateTo(ushort degreesFromHome, out string errorMessage)
        {
            try
            {
                if (IsConnected())
                {
                    errorMessage = string.Empty;
                    _angle = _board.GetCurrentAngle();
                    // Same read, compare, move and verify pattern as TryHome, against the
                    // requested angle instead of zero.
                    if (_angle == degreesFromHome)
                        return true;
                    _board.RotateTo(degreesFromHome);
                    _angle = _board.GetCurrentAngle();
                    if (_angle != degreesFromHome)
                        throw new SpinnerHardwareException(string.Format(
                            "MVI-2 was asked to go to {0} degrees but ended up at {1} degrees.", degreesFromHome, _angle));
                    return true;
                }
                errorMessage = "MVI-2 Error, Com Port IO connection failed";
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return false;
        }


        public bool Abort(out string errorMessage)
        {
            try
            {
                if (IsConnected())
                {
                    errorMessage = string.Empty;
                    // On the real board this closes the port; afterwards IsConnected is false, so
                    // later calls fail with the connection message.
                    _board.Abort();
                    return true;
                }
                errorMessage = "MVI-2 Error, Com Port IO connection failed";
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return false;
        }
    }
}
