/*
 * Drives a multi-motor controller through a single shared instance and turns its asynchronous
 * completion events into blocking moves. SetRelPosition and SetAbsPosition record each targeted
 * motor in requestedMotors. StartMotors then accepts only recorded motors, loads activeMotors with
 * the mask and polls it every 10 ms while the event handler clears bits as motionDone events
 * arrive. HomeMotors waits the same way, but its bits are cleared by a homeDone event, a
 * homeTimeout error or StopMotors. eMotionTypeRequested tells the event handler which wait is
 * running; most other methods are plain send, check and record-status commands.
 */
using System;
using System.Threading;
using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;

namespace IVISDevices
{
    #region MotorInterface Class

    public class MotorInterface : DeviceBase, IDisposable
    {
        #region Singleton implementation
        /// <summary>
        /// Shared instance: null until CreateOnlyInstance runs, and null again after Disconnect.
        /// </summary>
        private static MotorInterface _singleton = null;
        private static readonly Object syncRoot = new object();
       
        /// <summary>
        /// Names the blocking wait in progress. The device event handler acts on motionDone text
        /// only under motionStart, and on homeDone only under motionHome.
        /// </summary>
        public enum eMotionType
        {
            none = 0,
            motionStart,
            motionHome,
            motionStop,
        };
        public enum eMotor
        {
            turnTableMotor = 0,
            stageMotor,
            motor3,
            motor4,
            motor5,
            xMotor,
            yMotor,
            motor8,
            motor9,
            motor10,
            motor11,
            motor12, 
        };

        protected const string FIRMWARE_COMMANDED_ABORT = "commanded";
        protected const string FIRMWARE_MOTION_BLOCKED = "motionBlocked";
        /// <summary>
        /// Substring looked for in both the message and the detail of a device event to recognise a
        /// finished move.
        /// </summary>
        protected const string FIRMWARE_MOTION_DONE = "motionDone";
        protected const string FIRMWARE_NOT_HOMED = "notHomed";
        protected const string FIRMWARE_OUT_OF_TOLERANCE = "outOfTolerance";
        protected const string FIRMWARE_SUCCESS = "success";
        protected const string USB_ERROR_MESSAGE = "USB error, Check USB cable and power to instrument.";
        /// <summary>
        /// Set by StartMotors and HomeMotors before they send, and reset to none when their wait
        /// ends, except when StartMotors returns because its timeout ran out.
        /// </summary>
        private eMotionType eMotionTypeRequested = eMotionType.none;
        /// <summary>
        /// Bit mask of motors still moving. Bit n stands for motorNum n in the position commands
        /// and for "Motor{n+1}" in event text. The event handlers and StopMotors change it, and the
        /// polling loops read it.
        /// </summary>
        private int activeMotors = 0;
        /// <summary>
        /// Bit mask of motors given a target by SetRelPosition or SetAbsPosition since the last
        /// StartMotors, which checks against it and then clears it.
        /// </summary>
        private int requestedMotors = 0;
        /// <summary>
        /// Poll interval in milliseconds for the blocking loops; each poll subtracts it from the
        /// caller's timeout.
        /// </summary>
        private const int blockingRequestTimeoutMS = 10;
        /// <summary>
        /// Private, so instances come only from CreateOnlyInstance. The base constructor resets the
        /// status cache, hooks the handlers and starts connecting over the three named pipes.
        /// </summary>
        private MotorInterface() :
                 base(MotorCommandConstants.DEVICE_ID,
                      "MotorDevice_in_pipe",
                      "MotorDevice_ev_pipe",
                      "MotorDevice_rd_pipe") { }

        /// <summary>
        /// Returns the current shared instance without creating one, so it yields null before
        /// CreateOnlyInstance and after Disconnect.
        /// </summary>
        public static MotorInterface GetMotorInterfaceInstance()
        {
            lock (syncRoot)
            {
                return _singleton;
            }
        }
        #endregion

        #region Public Interface Methods

        private const int MAX_NUM_MOTORS = 10;
        public override string DeviceName
        {
            get
            {
                return "MotorDevice";
            }
        }

        private float[] motorStepsPerMM = new float[MAX_NUM_MOTORS];
        public override int GetDeviceNumber()
        {
            return MotorCommandConstants.DEVICE_ID;
        }

        /// <summary>
        /// Builds the instance at most once, zeroes both motor masks and starts the tracer, all
        /// inside the lock. GetMotorInterfaceInstance takes the same lock, so it only ever sees a
        /// fully set-up object.
        /// </summary>
        public static void CreateOnlyInstance()
        {
            if (_singleton == null)
            {
                lock (syncRoot)
                {
                    // The null test above is outside the lock, so it is repeated here: of two
                    // threads racing here only the first constructs an instance.
                    if (_singleton != null)
                        return;
                    _singleton = new MotorInterface();
                    _singleton.requestedMotors = 0;
                    _singleton.activeMotors = 0;       
                   if (_singleton != null)
                    {                        
                        _singleton.UpdateDebugOptions(false);
                        _singleton.DebugTracer.Begin();
                    }
                }
            }
        }

        /// <summary>
        /// Tears down the shared instance: base.Disconnect resets the status cache, the tracer
        /// stops, the object is disposed, both masks are zeroed and the static is cleared. Returns
        /// true even when there was nothing to disconnect.
        /// </summary>
        public override Boolean Disconnect()
        {
            if (_singleton != null)
            {
                base.Disconnect();
                _singleton.DebugTracer.Terminate();
                _singleton.Dispose();
                _singleton.requestedMotors = 0;
                _singleton.activeMotors = 0;  
                _singleton = null;
            }
            return true;
        }

        /// <summary>
        /// Runs for each device event after the base records it. Under motionStart, a motionDone
        /// event clears the bits of the motors named in strMessage. Under motionHome, a homeDone
        /// event clears all bits. Under none, activeMotors is left alone.
        /// </summary>
        protected override void DeviceBase_OnDeviceEvent(Double dTime, int nEvent, string strMessage, string strDetail)
        {
            if (_singleton != null)  //be paranoid
            {

                base.DeviceBase_OnDeviceEvent(dTime, nEvent, strMessage, strDetail);

                if (_singleton.eMotionTypeRequested == eMotionType.motionStart)
                {
                    try
                    {
                        // Either field may carry motionDone, but motor names are searched for only
                        // in strMessage. A null strMessage, or a null strDetail when strMessage
                        // lacks motionDone, throws in Contains; the catch below then leaves
                        // activeMotors unchanged.
                        if (strMessage.Contains(FIRMWARE_MOTION_DONE) || strDetail.Contains(FIRMWARE_MOTION_DONE))
                        {
                            // "Motor1" counts only when no digit follows, so a done event for
                            // "Motor10", "Motor11" or "Motor12" leaves bit 0 set.
                            if (System.Text.RegularExpressions.Regex.IsMatch(strMessage, "Motor1(?![0-9])"))
                            {
                                // Event names count from 1, so Motor1 clears bit 0 (value 1), the
                                // same bit SetRelPosition sets for motorNum 0.
                                _singleton.activeMotors &= ~1;
                                if (strMessage.Contains("Motor1"))
                                    TraceMessage(String.Format("!!!!!DeviceEvent: Motor1 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            // Example: with activeMotors 0x6 (Motor2 and Motor3) and the message
                            // "motionDone Motor2", the mask becomes 0x4, and the StartMotors loop
                            // keeps waiting for Motor3.
                            if (strMessage.Contains("Motor2"))
                            {
                                _singleton.activeMotors &= ~2;
                                if (strMessage.Contains("Motor2"))
                                    TraceMessage(String.Format("!!!!!DeviceEvent: Motor2 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            if (strMessage.Contains("Motor3"))
                            {
                                _singleton.activeMotors &= ~4;
                                if (strMessage.Contains("Motor3"))
                                    TraceMessage(String.Format("!!!!!DeviceEvent: Motor3 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            if (strMessage.Contains("Motor4"))
                            {
                                _singleton.activeMotors &= ~8;
                                if (strMessage.Contains("Motor4"))
                                    TraceMessage(String.Format("!!!!!DeviceEvent: Motor4 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            if (strMessage.Contains("Motor5"))
                            {
                                _singleton.activeMotors &= ~0x10;
                                if (strMessage.Contains("Motor5"))
                                    TraceMessage(String.Format("!!!!!DeviceEvent: Motor5 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            if (strMessage.Contains("Motor6"))
                            {
                                _singleton.activeMotors &= ~0x20;
                                TraceMessage(String.Format("!!!!!DeviceEvent: Motor6 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            if (strMessage.Contains("Motor7"))
                            {
                                _singleton.activeMotors &= ~0x40;
                                TraceMessage(String.Format("!!!!!DeviceEvent: Motor7 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            if (strMessage.Contains("Motor8"))
                            {
                                _singleton.activeMotors &= ~0x80;
                                TraceMessage(String.Format("!!!!!DeviceEvent: Motor8 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            if (strMessage.Contains("Motor9"))
                            {
                                _singleton.activeMotors &= ~0x100;
                                TraceMessage(String.Format("!!!!!DeviceEvent: Motor9 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            // Motor10 to Motor12 are plain substring tests. Apart from "Motor1",
                            // which the regex above excludes, "Motor10" contains none of the other
                            // names checked, so it clears only 0x200.
                            if (strMessage.Contains("Motor10"))
                            {
                                _singleton.activeMotors &= ~0x200;
                                TraceMessage(String.Format("!!!!!DeviceEvent: Motor10 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            if (strMessage.Contains("Motor11"))
                            {
                                _singleton.activeMotors &= ~0x400;
                                TraceMessage(String.Format("!!!!!DeviceEvent: Motor11 = activeMotors = {0}", _singleton.activeMotors));
                            }
                            if (strMessage.Contains("Motor12"))
                            {
                                _singleton.activeMotors &= ~0x800;
                                TraceMessage(String.Format("!!!!!DeviceEvent: Motor12 = activeMotors = {0}", _singleton.activeMotors));
                            }

                        }
                    }
                    catch
                    {
                        TraceMessage(String.Format("DeviceEvent = Motion Done parse Error!"));
                    }
                }

                // Homing completion is not tracked per motor: any homeDone text clears the whole
                // mask, which ends the HomeMotors wait.
                if (_singleton.eMotionTypeRequested == eMotionType.motionHome)
                {
                    try
                    {
                        if (strMessage.Contains("homeDone") || strDetail.Contains("homeDone"))
                        {
                            TraceMessage(String.Format("Device Event = HOME DONE!"));
                            _singleton.activeMotors = 0;
                        }
                    }
                    catch
                    {
                        TraceMessage(String.Format("DeviceEvent = Home Done parse Error!"));
                    }
                }
             }
        }

        /// <summary>
        /// After the base records the error, a homeTimeout in message or detail zeroes activeMotors
        /// whatever the motion type, so a HomeMotors wait ends at its next poll.
        /// </summary>
        protected override void DeviceBase_OnDeviceError(Double dTime, int nEvent, string strMessage, string strDetail)
        {
            if (_singleton != null)  //be paranoid
            {
                base.DeviceBase_OnDeviceError(dTime, nEvent, strMessage, strDetail);
                try
                {
                    if (strMessage.Contains("homeTimeout") || strDetail.Contains("homeTimeout"))
                    {
                        TraceMessage(String.Format("MotorDevice HomeTimeout!!!!! Clearing ActiveMotors = {0}",
                                activeMotors.ToString()));
                        activeMotors = 0;
                    }
                }
                catch
                {
                    TraceMessage(String.Format("DeviceError = parse Error!"));
                }
            }
        }

        /// <summary>
        /// Pattern shared by the Set and Get methods below. When connected: submit the command,
        /// throw on a reply error, copy the status into CMDStatus and return the status or the
        /// value read. When disconnected: trace and return EnumHardwareStatus.failure as an Int32.
        /// </summary>
        public Int32 SetSpeed(Int32 motorNum, Int32 profileType, Int32 speed)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetSpeed({0},{1},{2})", motorNum, profileType, speed));
                CSetMotorSpeed cmd = (CSetMotorSpeed)SubmitCommand(new CSetMotorSpeed(motorNum, profileType, speed));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("SetSpeed({0},{1},{2}) not sent, {3} is disconnected!!!", motorNum, profileType, speed,DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 GetSpeed(Int32 motorNum, Int32 profileType)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetSpeed({0})", motorNum));
                CGetMotorSpeed cmd = (CGetMotorSpeed)SubmitCommand(new CGetMotorSpeed(motorNum, profileType));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                // Connected, the reply's speed is returned; disconnected, the failure code comes
                // back in the same Int32 in place of a speed.
                return cmd.Speed;
            }
            TraceMessage(String.Format("SetSpeed({0}) not sent, {1} is disconnected!!", motorNum,DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 SetAcceleration(Int32 motorNum, Int32 profileType, Int32 accel)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetAcceleration({0},{1},{2})", motorNum, profileType, accel));
                CSetAcceleration cmd = (CSetAcceleration)SubmitCommand(new CSetAcceleration(motorNum, profileType, accel));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("SetAcceleration({0},{1},{2}) not sent, {3} is diconnected!!", motorNum, profileType, accel ,DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 GetAcceleration(Int32 motorNum, Int32 profileType)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetAcceleration({0},{1})", motorNum, profileType));
                CGetAcceleration cmd = (CGetAcceleration)SubmitCommand(new CGetAcceleration(motorNum, profileType));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return cmd.Acceleration;
            }
            TraceMessage(String.Format("GetAcceleration({0},{1}) not sent, {2} is disconnected!!", motorNum, profileType, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 SetDeceleration(Int32 motorNum, Int32 profileType, Int32 decel)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetDeceleration({0},{1},{2})", motorNum, profileType, decel));
                CSetDeceleration cmd = (CSetDeceleration)SubmitCommand(new CSetDeceleration(motorNum, profileType, decel));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("SetDeceleration({0},{1},{2}) not sent, {3} is disconnected!!", motorNum, profileType, decel, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 GetDeceleration(Int32 motorNum, Int32 profileType)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetDeceleration({0},{1})", motorNum, profileType));
                CGetDeceleration cmd = (CGetDeceleration)SubmitCommand(new CGetDeceleration(motorNum, profileType));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return cmd.Deceleration;
            }
            TraceMessage(String.Format("GetDeceleration({0},{1}) not sent, {2} is disconnected!!",motorNum,profileType,DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 SetRelPosition(Int32 motorNum, Int32 steps)
        {
            if (IsConnected())
            {
                if (_singleton != null)  //be paranoid
                {
                    // Records the motor for StartMotors before sending; motorNum 3 sets bit 0x8.
                    // The bit stays set even if the reply check below throws.
                    _singleton.requestedMotors |= (1 << motorNum);
                }
                TraceMessage(String.Format("SetRelPosition({0},{1})", motorNum, steps));
                CSetRelPosition cmd = (CSetRelPosition)SubmitCommand(new CSetRelPosition(motorNum, steps));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("SetRelPosition({0},{1}) not sent, {2} is disconnected!!", motorNum, steps, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 SetAbsPosition(Int32 motorNum, Int32 steps)
        {
            if (IsConnected())
            {
                if (_singleton != null)  //be paranoid
                {
                    // Same bookkeeping as SetRelPosition, so relative and absolute targets can be
                    // mixed in one StartMotors mask.
                    _singleton.requestedMotors |= (1 << motorNum);
                }
                TraceMessage(String.Format("SetAbsPosition({0},{1})", motorNum, steps));
                CSetAbsPosition cmd = (CSetAbsPosition)SubmitCommand(new CSetAbsPosition(motorNum, steps));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("SetAbsPosition({0},{1}) not sent, {2} is disconnected!!", motorNum,steps, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 GetPosition(Int32 motorNum)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetPosition({0})", motorNum));
                CGetPosition cmd = (CGetPosition)SubmitCommand(new CGetPosition(motorNum));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return cmd.Position;
            }
            TraceMessage(String.Format("GetPosition({0}) not sent, {1} is disconnected!!", motorNum, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        /// <summary>
        /// Blocking home: loads activeMotors with motorMask and polls every 10 ms. The wait ends
        /// when events or StopMotors clear the mask, when a network error is recorded, or when
        /// timeout (in milliseconds) runs out.
        /// </summary>
        public Int32 HomeMotors(Int32 motorMask, Int32 timeout)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("HomeMotors({0})", motorMask));
                if (_singleton != null)  //be paranoid
                {
                    // Set before the command is submitted, so a homeDone that arrives while the
                    // submit is still in progress is not ignored.
                    _singleton.activeMotors = motorMask;
                    _singleton.eMotionTypeRequested = eMotionType.motionHome;
                }
                CHomeMotors cmd = (CHomeMotors)SubmitCommand(new CHomeMotors(motorMask));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                cmd.ReadTimeout = timeout;
                // The wait runs only when the device accepted the command; otherwise the status is
                // returned right after the cleanup below.
                if (cmd.Status == EnumHardwareStatus.success)
                { 
                    // Worked timeout: 25 sleeps at 25, 15 and 5 (about 30 ms) and reaches -5. If
                    // motors are still active at that point, the status turns to failure.
                    while (_singleton != null && _singleton.activeMotors > 0 && (m_errorCode != NetworkError))
                    {
                        if (timeout <= 0)
                        {
                            TraceMessage(String.Format("!!!!Home timeout Clearing errors({0})", _singleton.activeMotors));
                            cmd.Status = EnumHardwareStatus.failure;
                            break;
                        }
                        else if (timeout > 0)
                        {
                            Thread.Sleep(blockingRequestTimeoutMS);
                            timeout -= blockingRequestTimeoutMS;
                        }
                    }
                }
                // Whatever ended the wait, the mask and motion type are cleared, so later
                // motionDone and homeDone events are ignored.
                if (_singleton != null)  //be paranoid
                {
                    _singleton.activeMotors = 0;
                    _singleton.eMotionTypeRequested = eMotionType.none;
                }
                TraceMessage(String.Format("!!!!Leaving Blocking HomeMotors({0})", activeMotors));
                // A network error recorded during the wait is cleared here, and the call falls
                // through to return failure; otherwise the command status is returned.
                if ((_singleton != null) && (m_errorCode == NetworkError))
                    m_errorCode = 0;
                else
                    return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("HomeMotors({0}) not sent, {1} disconnected!!", motorMask,DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        /// <summary>
        /// Returns the whole activeMotors mask regardless of numMotor, which is only traced;
        /// returns 0 when disconnected.
        /// </summary>
        public Int32 GetState(Int32 numMotor)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetState({0})", numMotor));
                return activeMotors;
            }
            TraceMessage(String.Format("GetState({0}) not sent, {1} disconnected!!", numMotor,DeviceName));
            return 0;
        }

        /// <summary>
        /// Sends a start for one motor without the requestedMotors check and without waiting. When
        /// disconnected it returns failure with no trace.
        /// </summary>
        public Int32 StartMotor(Int32 numMotor)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("StartMotor({0})", numMotor));
                CStartMotor cmd = (CStartMotor)SubmitCommand(new CStartMotor(numMotor));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return (Int32)cmd.Status;
            }
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 StartMotors(Int32 motorMask , Int32 timeout)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("StartMotors({0})", motorMask));

                // True when motorMask has a bit not set in requestedMotors. Example: requested
                // 0b0101 and mask 0b0111 give OR 0b0111 and XOR 0b0010, so the start is refused
                // with overLimit. A subset such as 0b0001 passes.
                if(( (_singleton.requestedMotors | motorMask) ^ _singleton.requestedMotors ) != 0)
                {
                    TraceMessage(String.Format("!!!!!!StartMotors({0}) NOT equal to requested motors {1}",motorMask,_singleton.requestedMotors));
                    _singleton.requestedMotors = 0;
                    return (Int32)EnumHardwareStatus.overLimit;      
                }
                // Requested bits are cleared whether or not every one was started, so each start
                // needs fresh position commands.
                _singleton.requestedMotors = 0;
                if (_singleton != null)  //be paranoid
                {
                    // Set before the command is submitted, so motionDone events that arrive during
                    // the submit are already counted.
                    _singleton.activeMotors = motorMask;
                    _singleton.eMotionTypeRequested = eMotionType.motionStart;
                }
                CStartMotors cmd = (CStartMotors)SubmitCommand(new CStartMotors(motorMask));
                cmd.ReadTimeout = timeout;
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                if (cmd.Status == EnumHardwareStatus.success)
                {
                    // Polls every 10 ms until motionDone events clear every bit, a network error
                    // is recorded or the timeout runs out.
                    while (_singleton != null && _singleton.activeMotors > 0 && (m_errorCode != NetworkError))
                    {
                        // When the timeout runs out, the call returns success at once and leaves
                        // activeMotors and motionStart in place. Later motionDone events keep
                        // clearing bits, and GetState shows the motors still moving. A timeout of
                        // 0 or less returns this way on the first pass.
                        if (timeout <= 0)
                        {
                            cmd.Status = EnumHardwareStatus.success;
                            return (Int32)cmd.Status;
                        }
                        else if (timeout > 0)
                        {
                            Thread.Sleep(blockingRequestTimeoutMS);
                            timeout -= blockingRequestTimeoutMS;
                        }
                    }
                }
                if (_singleton != null)  //be paranoid
                {
                    _singleton.eMotionTypeRequested = eMotionType.none;
                    // activeMotors is zeroed only while timeout is positive, so a rejected command
                    // with a timeout of 0 or less leaves the mask as loaded.
                    if (timeout > 0)
                    {
                        _singleton.activeMotors = 0;                       
                    }
                    TraceMessage(String.Format("!!!!Leaving Blocking StartMotors({0})", _singleton.activeMotors));
                }
                // A network error recorded during the wait is cleared, and the call falls through
                // to return failure; otherwise the command status is returned.
                if ((_singleton != null) && (m_errorCode == NetworkError))
                    m_errorCode = 0;
                else
                    return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("StartMotors({0}) not sent, {1} disconnected", motorMask,DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        /// <summary>
        /// numMotor, steps, ms_delay and count all reach the firmware in CMD_START_MOTOR_SCAN.
        /// </summary>
        public Int32 StartMotorScan(Int32 numMotor, Int32 steps, Int32 ms_delay, Int32 count)
        {
            // Returns as soon as the reply arrives and never touches activeMotors, so GetState and
            // the blocking loops do not track a scan.
            if (IsConnected())
            {
                TraceMessage(String.Format("StartMotorScan({0})", numMotor));
                CStartMotorScan cmd = (CStartMotorScan)SubmitCommand(new CStartMotorScan(numMotor, steps, ms_delay, count));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return ((int)cmd.Status);
            }
            TraceMessage(String.Format("StartMotorScan({0}) not sent, {1} disconnected",numMotor,DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        /// <summary>
        /// Besides sending the stop, during a home wait it XORs motorMask into activeMotors: 0x6
        /// with mask 0x2 gives 0x4, so stopping every homed motor lets HomeMotors return. Outside
        /// homing the mask is not touched.
        /// </summary>
        public Int32 StopMotors(Int32 motorMask)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("StopMotors({0})", motorMask));
                CStopMotor cmd = (CStopMotor)SubmitCommand(new CStopMotor(motorMask));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                if ((_singleton != null)  && _singleton.eMotionTypeRequested == eMotionType.motionHome)
                {
                    _singleton.activeMotors ^= motorMask;
                }
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("StopMotor({0}) not sent, {1} disconnected!!", motorMask, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        /// <summary>
        /// Unlike the other commands, no reply error is thrown here; the status goes to CMDStatus
        /// and the reply's sensor value is returned. Returns false when disconnected.
        /// </summary>
        public bool GetHomeSensorValue(Int32 motor)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetHomeSensorValue({0})", motor.ToString()));
                CmdGetHomeSensorValue cmd = (CmdGetHomeSensorValue)SubmitCommand(new CmdGetHomeSensorValue(motor));
                CMDStatus = (int)cmd.Status;
                return cmd.HomeSensorValue;
            }
            TraceMessage(String.Format("GetHomeSensorValue({0}) not sent, {1} is disconnected!!", motor.ToString(), DeviceName));
            return false;
        }

      

        public Boolean ClearMotorErrors(Int32 motorMask)
        {            
            return true;
        }

        public Int32 SetRunningCurrent(Int32 motorNum, Single value, Boolean calibrated)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetRunningCurrent({0},{1},{2})", motorNum, value, calibrated));
                // The boolean after motorNum is true in both running-current commands and false in
                // both holding-current ones.
                CSetRunningCurrent cmd = (CSetRunningCurrent)SubmitCommand(new CSetRunningCurrent(motorNum, true, value, calibrated));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("SetRunningCurrent({0},{1},{2}) not sent, {3} is disconnected!!", motorNum, value, calibrated, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Single GetRunningCurrent(Int32 motorNum, Boolean calibrated)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetRunningCurrent({0},{1})", motorNum, calibrated));
                CGetRunningCurrent cmd = (CGetRunningCurrent)SubmitCommand(new CGetRunningCurrent(motorNum, true, calibrated));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return cmd.getRunningCurrent;
            }
            TraceMessage(String.Format("GetRunningCurrent({0},{1}) not sent, {2} is disconnected!!", motorNum,calibrated, DeviceName));
            // When disconnected, the failure code is returned converted to Single.
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 SetHoldingCurrent(Int32 motorNum, Single value, Boolean calibrated)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetHoldingCurrent({0},{1},{2})", motorNum, value, calibrated));
                CSetHoldingCurrent cmd = (CSetHoldingCurrent)SubmitCommand(new CSetHoldingCurrent(motorNum, false, value, calibrated));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("SetHoldingCurrent({0},{1},{2} not sent, {3} is disconnected!!)", motorNum, value, calibrated, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Single GetHoldingCurrent(Int32 motorNum, Boolean calibrated)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetHoldingCurrent({0},{1})", motorNum, calibrated));
                CGetHoldingCurrent cmd = (CGetHoldingCurrent)SubmitCommand(new CGetHoldingCurrent(motorNum, false, calibrated));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return cmd.getHoldingCurrent;
            }
            TraceMessage(String.Format("GetHoldingCurrent({0},{1}) not sent, {2} is disconnected!!", motorNum, calibrated, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        /// <summary>
        /// This method and the three that follow return the reply status without updating
        /// CMDStatus.
        /// </summary>
        public Int32 SetMotorMinMaxLimits(Int32 motorNum, Single min, Single max)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetMotorMinMaxLimits({0},{1},{2})", motorNum, min,max));
                CSetMotorMinMaxLimits cmd = (CSetMotorMinMaxLimits)SubmitCommand(new CSetMotorMinMaxLimits(motorNum, min, max));
                cmd.ThrowExceptionIfReplyError();
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("SetMotorMinMaxLimits({0},{1},{2}) not sent, {3} is disconnected!!", motorNum, min, max,DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        /// <summary>
        /// min and max are written only after the reply check passes. When disconnected, or if that
        /// check throws, the caller's values are left as passed in.
        /// </summary>
        public Int32 GetMotorMinMaxLimits(Int32 motorNum, ref Single min, ref Single max)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetMotorMinMaxLimits({0})", motorNum));
                CGetMotorMinMaxLimits cmd = (CGetMotorMinMaxLimits)SubmitCommand(new CGetMotorMinMaxLimits(motorNum));
                cmd.ThrowExceptionIfReplyError();
                min = cmd.getMinLimit;
                max = cmd.getMaxLimit;
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("GetMotorMinMaxLimits({0}) not sent, {1} is disconnected!!", motorNum, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 OverrideMotorLimitSensors(Int32 motorNum, Boolean bOverride)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetMotorMinMaxLimits({0})", motorNum));
                CSetMotorOverrideLimitSensors cmd = (CSetMotorOverrideLimitSensors)SubmitCommand(new CSetMotorOverrideLimitSensors(motorNum, bOverride));
                cmd.ThrowExceptionIfReplyError();
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("GetMotorMinMaxLimits({0}) not sent, {1} is disconnected!!", motorNum, DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        public Int32 ResetMotors()
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("Reset Motors"));
                CResetMotors cmd = (CResetMotors)SubmitCommand(new CResetMotors());
                cmd.ThrowExceptionIfReplyError();
                return (Int32)cmd.Status;
            }
            TraceMessage(String.Format("Reset Motors not sent, {0} is disconnected!!", DeviceName));
            return (Int32)EnumHardwareStatus.failure;
        }

        /// <summary>
        /// Trace lines from this class use mask 7 and a "MotorDevice." prefix.
        /// </summary>
        private void TraceMessage(String msg)
        {
            DebugTracer.TraceMessage(new DebugTracerMask(7), 
                    String.Format("MotorDevice.{0}", msg));
        }
        #endregion

    }

    #endregion
}
