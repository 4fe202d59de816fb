/*
 * Implements the board operations on top of FirmwareOperationManager. Each call builds one
 * FirmwareOperation, sends it and blocks on its task with Wait: 1 s for queries and settings, 15 s
 * for homing and moves. Wait returning false means no completion arrived in time; an error or
 * timeout reply faults the task, so Wait throws an AggregateException instead. Initialize loads
 * the configuration, sends the board setup and homes the motor.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace MouseSpinner
{
    /// <summary>
    /// Encapsulate the MVI-2's operation ion the mouse spinner app
    /// </summary>
    internal class SpinnerControlBoard : ISpinnerControlBoard
    {
        private const int CommandTimeoutDefault = 1000;
        private const int CommandTimeoutMotorMove = 15000;
        private readonly FirmwareOperationManager _port;
        /// <summary>
        /// Set after the first successful initialization; later Initialize calls skip the clear and
        /// the firmware query but still resend step mode, motor settings and homing.
        /// </summary>
        private bool _initDone;
        private SetMicroStepMode.StepMode _motorStepMode = SetMicroStepMode.StepMode.Full;
        private readonly Dictionary<string, uint> _muviConfig = new Dictionary<string, uint>();


        /// <summary>
        /// Create a control board object connected to the specified port.
        /// </summary>
        /// <param name="port">Port the control board is connected to</param>
        internal SpinnerControlBoard(FirmwareOperationManager port)
        {
            _initDone = false;
            _port = port;
        }

        public bool IsConnected()
        {
            // Only checks that the port is open; no command is sent to the board.
            if (_port != null&&_port.IsOpen())
            {
                return true;
            }
            return false;
        }

        private bool ParseConfig(string muviConfig)
        {
            try
            {
                if (_muviConfig.Count > 0)
                    _muviConfig.Clear();
                // Defaults are restored on every call, so keys left out of a later config string
                // revert rather than keeping earlier values.
                _muviConfig.Add("SM", 16); //step mode
                _muviConfig.Add("HC", 200); //holding current
                _muviConfig.Add("RC", 500); //running current
                _muviConfig.Add("HA", 5000); //homing acceleration
                _muviConfig.Add("HV", 3000); //homing velocity
                _muviConfig.Add("A", 5000); //general acceleration
                _muviConfig.Add("V", 3000); //general velocity
                if (muviConfig != null)
                {
                    // Expected form is KEY=value pairs separated by ':'; for example,
                    // "SM=4:RC=800:XY=3" sets SM to 4 and RC to 800 and ignores XY, because only
                    // existing keys are updated and keys match case-sensitively.
                    string[] keyvaluepairs = muviConfig.Split(':');
                    foreach (string kvppair in keyvaluepairs)
                    {
                        string[] kvp = kvppair.Split('=');
                        
                        // A pair with no '=' or with an empty value is skipped, and the default is
                        // kept.
                        if (kvp.Length < 2 || kvp[1] == null || kvp[1] == "")
                        {
                            continue;
                        }
                        // A non-numeric or negative value makes Convert.ToUInt32 throw, which
                        // fails the whole parse.
                        if (_muviConfig.ContainsKey(kvp[0] ?? ""))
                            _muviConfig[kvp[0] ?? ""] = Convert.ToUInt32(kvp[1]);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Initialize the communication with the control board
        /// </summary>
        /// <returns>True if the connection was established, otherwise false.
        /// Query the port for the detailed exception information</returns>
        public bool Initialize(string config, out string errorMessage)
        {
            errorMessage = string.Empty;
            // When parsing fails, the board is not contacted and false is returned with an empty
            // errorMessage.
            return ParseConfig(config) && InitMuVI(out errorMessage);
        }

        /// <summary>
        /// Get the control board set up to run the motor and wait for commands to arrive over the com port
        /// </summary>
        /// <returns></returns>
        private bool InitMuVI(out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                if (!_initDone)
                {
                    // Whether the clear is answered in time is not checked; it only resets the
                    // board's input before the first real command. An error or busy reply to it
                    // ends initialization.
                    _port.SendCommand(new ClearBoard()).Wait(CommandTimeoutDefault);

                    var fw = new GetFirmwareRevision(GetFirmwareRevision.FirmwareType.Application);
                    // The firmware query gets five times the default timeout, 5 s; the reported
                    // version itself is not examined.
                    if (!_port.SendCommand(fw).Wait(5 * CommandTimeoutDefault))
                        throw new SpinnerHardwareException("Could not initialize the MVI-2 hardware.");
                    if (fw.CurrentState != FirmwareOperation.OperationState.Complete)
                        throw new SpinnerHardwareException(
                            "Command to initialize the MVI-2 hardware did not complete.");
                }
                // A feature value above 50000 makes the SetMotorFeature constructor throw, which
                // the catch below turns into errorMessage.
                SetMotorStepMode(_muviConfig["SM"]);
                // && stops at the first setting not completed within 1 s, so later settings are
                // not sent.
                if (!(_port.SendCommand(new SetMotorFeature(SetMotorFeature.Feature.HoldingCurrent, _muviConfig["HC"])).Wait(CommandTimeoutDefault)
                    && _port.SendCommand(new SetMotorFeature(SetMotorFeature.Feature.RunningCurrent, _muviConfig["RC"])).Wait(CommandTimeoutDefault)
                    && _port.SendCommand(new SetMotorFeature(SetMotorFeature.Feature.HomingAcceleration, _muviConfig["HA"])).Wait(CommandTimeoutDefault)
                    && _port.SendCommand(new SetMotorFeature(SetMotorFeature.Feature.HomingVelocity, _muviConfig["HV"])).Wait(CommandTimeoutDefault)
                    && _port.SendCommand(new SetMotorFeature(SetMotorFeature.Feature.Acceleration, _muviConfig["A"])).Wait(CommandTimeoutDefault)
                    && _port.SendCommand(new SetMotorFeature(SetMotorFeature.Feature.Velocity, _muviConfig["V"])).Wait(CommandTimeoutDefault)))
                    throw new SpinnerHardwareException("Could not set up the MVI-2 motor.");
                Home();
                _initDone = true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                // For an AggregateException from Wait, the inner exception carries the board's
                // reply text, so it is appended.
                if (!string.IsNullOrWhiteSpace(ex.InnerException?.Message))
                    errorMessage += " " + ex.InnerException.Message;
                return false;
            }
            return true;
        }

        private void SetMotorStepMode(uint mode)
        {
            // 1, 2 and 4 select full, half and quarter stepping; 16 and any other value, such as
            // 8, select sixteenth, sent as "us<id>,3".
            switch (mode)
            {
                case 1:
                    _motorStepMode = SetMicroStepMode.StepMode.Full;
                    break;
                case 2:
                    _motorStepMode = SetMicroStepMode.StepMode.Half;
                    break;
                case 4:
                    _motorStepMode = SetMicroStepMode.StepMode.Quarter;
                    break;
                case 16:
                default:
                    _motorStepMode = SetMicroStepMode.StepMode.Sixteenth;
                    break;
            }
            if (!_port.SendCommand(new SetMicroStepMode(_motorStepMode)).Wait(CommandTimeoutDefault))
                throw new SpinnerHardwareException("Could not set the MVI-2 step mode.");
        }

        public void Home()
        {
            try
            {
                var home = new HomeMotor();
                if (_port.SendCommand(home).Wait(CommandTimeoutMotorMove))
                    return;
                if (home.CurrentState == FirmwareOperation.OperationState.TimeOut)
                    throw new SpinnerHardwareException("Timed out trying to home the MVI-2.");
                throw new SpinnerHardwareException("Could not home the MVI-2.");
            }
            catch (SpinnerHardwareException)
            {
                // Rethrown as is so it is not wrapped twice; other exceptions, such as the
                // AggregateException from a faulted homing, are wrapped with their message.
                throw;
            }
            catch (Exception ex)
            {
                throw new SpinnerHardwareException(ex.Message, ex);
            }
        }

        public void RotateTo(uint degrees)
        {
            // AbsoluteAngle reduces degrees of 360 and above modulo 360, so 370 is sent as
            // "mm<id>,4,10".
            if (!_port.SendCommand(new MoveMotor(MoveMotor.MotionType.AbsoluteAngle, degrees)).Wait(CommandTimeoutMotorMove))
                throw new SpinnerHardwareException($"Could not rotate the MVI-2 to {degrees} degrees.");
        }

        /// <summary>
        /// Fails if no reply completes the position query within the default timeout.
        /// </summary>
        public uint GetCurrentAngle()
        {
            var position = new GetAngularPosition();
            if (!_port.SendCommand(position).Wait(CommandTimeoutDefault))
                throw new SpinnerHardwareException("Could not get the current motor position from the MVI-2.");
            if (position.CurrentState != FirmwareOperation.OperationState.Complete)
                throw new SpinnerHardwareException(
                    "Command to get the current motor position from the MVI-2 did not complete.");

            // The angle is the text after the completion prefix plus a comma: for ID 7, "ap7,0,90"
            // yields 90. If that text is not a number, Angle stays 0 while the state is still
            // Complete.
            return position.Angle;
        }

        public void Abort()
        {
            try
            {
                // Closes the serial port; IsConnected then becomes false, and later writes are
                // dropped.
                _port.Abort();
            }
            catch (Exception ex)
            {
                throw new SpinnerHardwareException(ex.Message, ex);
            }
        }
    }
}
