/*
 * Drives the X-ray device through DeviceBase with three named pipes, as a single instance created
 * by CreateOnlyInstance and released by Disconnect. Outgoing requests (voltage, current, their
 * calibration, enable, solenoid, status and fan queries) each build a command object, pass it to
 * SubmitCommand, throw on a reply error and copy its status into CMDStatus. Incoming data arrives
 * through ProcessRDPacket, which reassembles chunks, finds records marked by 'S' 'D' and keeps the
 * latest interlock register in a static field. The key, door, switch, arm and interlock getters
 * answer from that cached register without sending anything, and ResetStatusCache clears it.
 */
using System;
using MileVia.UtilDebugTracer;
using MileVia.MultiPortDevice;
using System.IO;


namespace IVISDevices
{
    public class XRayInterface : DeviceBase, IDisposable
    {
        /// <summary>
        /// Holds the only instance; stays null until CreateOnlyInstance runs and is set back to
        /// null by Disconnect. syncRoot guards creation and the getter's read.
        /// </summary>
        private static XRayInterface _xrayInterface = null;
        private static object syncRoot = new object();

        /// <summary>
        /// Last interlock register value parsed from the read stream. It is static, is set only by
        /// ProcessRDPacket and is cleared only by ResetStatusCache in this class, and every
        /// interlock getter tests bits of it.
        /// </summary>
        private static int xrayInterlockStatusReg;
        /// <summary>
        /// COMPLETE is the OR of the key, door, side, back, thermal and filter-wheel bits: 0x4 |
        /// 0x800 | 0x1000 | 0x2000 | 0x4000 | 0x8000 = 0xF804. The arm-button bit 0x400 is not part
        /// of it, so GetInterlockStatus ignores that bit.
        /// </summary>
        private const int INTERLOCK_COMPLETE_MASK = 0x000F804;
        private const int INTERLOCK_KEY_LOCK_MASK = 0x0000004;
        private const int INTERLOCK_DOOR_MASK = 0x0000800;
        private const int INTERLOCK_ARM_BTN_MASK = 0x0000400;
        private const int INTERLOCK_SIDE_DOOR_MASK = 0x0001000;
        private const int INTERLOCK_BACK_DOOR_MASK = 0x0002000;
        private const int INTERLOCK_THERMAL_DOOR_MASK = 0x0004000;
        private const int INTERLOCK_FW_DOOR_MASK = 0x0008000;

        /// <summary>
        /// Passes the device ID and three pipe names to DeviceBase; being private, instances come
        /// only from CreateOnlyInstance.
        /// </summary>
        private XRayInterface()
            : base(XRayCommandConstants.DEVICE_ID, new string[] { "XRay_in_pipe", "XRay_ev_pipe", "XRay_rd_pipe" })
		{
		}

        /// <summary>
        /// Returns null until CreateOnlyInstance has run, and again after Disconnect, so callers
        /// need to check the result.
        /// </summary>
        public static XRayInterface GetXRayInterfaceInstance()
        {
            lock (syncRoot)
            {
                return _xrayInterface;
            }
        }

        /// <summary>
        /// This is the only way to construct an instance, because the constructor is private. If
        /// this is never called, GetXRayInterfaceInstance returns null. The null test is done
        /// outside the lock and again inside it, so of two racing callers only the first
        /// constructs an instance.
        /// </summary>
        public static void CreateOnlyInstance()
        {
            if (_xrayInterface == null)
            {
                lock (syncRoot)
                {
                    if (_xrayInterface != null)
                        return;
                    _xrayInterface = new XRayInterface();
                    if (_xrayInterface != null)
                    {
                        // The tracer is started right after construction and terminated in
                        // Disconnect, so it runs for the whole life of the instance.
                        _xrayInterface.UpdateDebugOptions(false);
                        _xrayInterface.DebugTracer.Begin();
                    }
                }
            }
        }

        public override string DeviceName
        {
            get
            {
                return "XRay";
            }
        }

        public override int GetDeviceNumber()
        {
            return XRayCommandConstants.DEVICE_ID;
        }

        /// <summary>
        /// Tears down the whole singleton: after the base disconnect it stops the tracer, disposes
        /// the instance and clears the static field, so later use needs CreateOnlyInstance again.
        /// It returns true whatever the base call returned, and with no instance it does nothing
        /// but return true.
        /// </summary>
        public override bool Disconnect()
        {
            if (_xrayInterface != null)
            {
                base.Disconnect();
            
                _xrayInterface.DebugTracer.Terminate();
                _xrayInterface.Dispose();
                _xrayInterface = null;
            }

            return true;
        }


        /// <summary>
        /// Takes a chunk of read data, appends it to m_UnFinishedPacket, scans the buffer for
        /// 14-byte records ('S', 'D', then three 4-byte fields), and finally cuts the buffer down
        /// to the bytes not yet consumed, so a record split across chunks is completed on a later
        /// call. The lock keeps two calls from working on the buffer at once.
        /// </summary>
        protected override void ProcessRDPacket(CPacket pkt)
        {
            lock (this)
            {
                if (pkt != null)
                {
                    // The first chunk after a reset becomes the buffer; later chunks are appended
                    // after any bytes left over from the previous call.
                    if (m_UnFinishedPacket == null)
                        m_UnFinishedPacket = new CPacket(pkt);
                    else
                        m_UnFinishedPacket.Append(pkt.CommandBytes, pkt.CommandLength);

                    if (m_UnFinishedPacket.CommandLength > 0)
                    {
                        BinaryReader strm = new BinaryReader(new MemoryStream(m_UnFinishedPacket.CommandBytes, 0, m_UnFinishedPacket.CommandLength));

                        // Offset of the first byte that must be kept; everything before it is
                        // dropped at the end. It starts at 0, so if nothing is consumed the whole
                        // buffer is kept.
                        Int64 lastGoodread = 0;
                        if (strm != null)
                        {
                            try
                            {
                                // The loop ends normally when a record finishes exactly at the
                                // buffer's end, and otherwise by EndOfStreamException when a
                                // header hunt or a record runs short.
                                while (strm.BaseStream.Position < strm.BaseStream.Length)
                                {
                                    bool bHeader = false;

                                    byte rbyte = strm.ReadByte();
                                    while (bHeader == false)
                                    {
                                        // An 'S' followed by anything but 'D' is not a header;
                                        // that following byte is tested again, so "SSD" is still
                                        // found.
                                        if (rbyte == 'S')
                                        {
                                            rbyte = strm.ReadByte();
                                            bHeader = (rbyte == 'D');
                                        }
                                        else
                                        {
                                            rbyte = strm.ReadByte();
                                            // Bytes skipped while hunting for 'S' are counted as
                                            // consumed so they are dropped on trim; the byte just
                                            // read is not, so a header starting with it is kept.
                                            // After an 'S', the position is not advanced, so a
                                            // partial "S" at the end of a chunk is kept for the
                                            // next call.
                                            lastGoodread = strm.BaseStream.Position - 1;
                                        }
                                    }

                                    // The record body is three 4-byte little-endian fields read by
                                    // BinaryReader: an index, a time value passed through
                                    // ConvertMilliSecondsToSeconds for the trace, and the
                                    // interlock register, which overwrites the cached value, so
                                    // only the last complete record in a chunk sticks.
                                    if (bHeader == true)
                                    {
                                        uint xrayIndex = strm.ReadUInt32();
                                        double time = MultiPortDevice.ConvertMilliSecondsToSeconds(strm.ReadUInt32());

                                        xrayInterlockStatusReg = strm.ReadInt32();

                                        // Moved only after all three fields are read, so a record
                                        // cut short leaves lastGoodread at or before its 'S' and
                                        // the record is retried whole once more bytes arrive.
                                        lastGoodread = strm.BaseStream.Position;

                                        TraceMessage(String.Format("XRayDevice received {0:X} Time: {1}s", xrayInterlockStatusReg, time));
                                    }
                                    else
                                        m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, "XRayDevice.ProcessRDPacket No header");
                                }
                            }
                            catch (EndOfStreamException eose)
                            {
                                // Reached whenever the buffer does not end exactly on a record
                                // boundary; catching it lets the trimming below still run.
                                m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, "XRayDevice.ProcessRDPacket: End of Stream " + eose.Message);
                            }
                        }

                        // Bytes from lastGoodread to the end are kept. Example: 20 bytes holding
                        // 'x' 'S' 'D', 12 record bytes, then 'S' 'D' and 3 bytes. 'x' is skipped
                        // (lastGoodread 1), the first record ends at 15 (lastGoodread 15), and the
                        // second header is found but its index read fails. newsize = 20 - 15 = 5,
                        // so the next call starts from 'S' 'D' and those 3 bytes.
                        Int64 newsize = strm.BaseStream.Length - lastGoodread;
                        if (newsize > 0)
                        {
                            byte[] tmpArray = new byte[newsize];
                            Array.Copy(m_UnFinishedPacket.CommandBytes, lastGoodread, tmpArray, 0, newsize);

                            // The first two kept bytes are printed only when more than two remain.
                            if (newsize > 2)
                            {
                                m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask,
                                    String.Format("XRayDevice: End of Stream, Trimmed to Newsize={0} Starting with {1:X} {2:X}",
                                     newsize, tmpArray[0], tmpArray[1]));
                            }
                            else
                            {
                                m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask,
                                     String.Format("XRayDevice: End of Stream, Trimmed to Newsize={0}", newsize));
                            }

                            m_UnFinishedPacket.Reset();
                            m_UnFinishedPacket.Append(tmpArray);
                        }
                        else
                        {
                            m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, String.Format("XRayDevice: End of Stream, Trimmed to Newsize={0}", newsize));
                            // newsize is 0 when the last record ended exactly at the buffer's end,
                            // so the buffer is emptied and the next chunk starts a fresh one.
                            m_UnFinishedPacket.Reset();
                        }
                    }
                    else
                        m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, "XRayDevice.ProcessRDPacket nothing to parse");
                }
            }
        }

        /// <summary>
        /// After this, every interlock getter returns false (register 0) until a new record is
        /// parsed.
        /// </summary>
        protected override void ResetStatusCache()
        {
            base.ResetStatusCache();
            xrayInterlockStatusReg = 0;
        }

        /// <summary>
        /// Pattern shared by the command methods: only when connected, submit the command, throw if
        /// the reply reports an error, then record its status in CMDStatus. When disconnected
        /// nothing is sent, only a trace is written, and CMDStatus keeps its previous value.
        /// </summary>
        public void SetXRayVoltage(float value, bool calibrated)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetXRayVoltage({0},{1})", value, calibrated));

                CmdSetVoltage cmd = (CmdSetVoltage)SubmitCommand(new CmdSetVoltage(value, calibrated));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
            }
            else
                TraceMessage(String.Format("SetXRayVoltage({0},{1}) not sent, {2} is disconnected!!", value, calibrated, DeviceName));
        }

        public void SetXRayVoltageCal(float slope, float offset)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetXRayVoltageCal({0},{1})", slope, offset));

                CmdSetVoltageCal cmd = (CmdSetVoltageCal)SubmitCommand(new CmdSetVoltageCal(slope, offset));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
            }
            else
                TraceMessage(String.Format("SetXRayVoltageCal({0},{1}) not sent, {2} is disconnected!!", slope, offset, DeviceName));
        }

        public void SetXRayCurrent(float value, bool calibrated)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetXRayCurrent({0},{1})", value, calibrated));

                CmdSetCurrent cmd = (CmdSetCurrent)SubmitCommand(new CmdSetCurrent(value, calibrated));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
            }
            else
                TraceMessage(String.Format("SetXRayCurrent({0},{1}) not sent, {2} is disconnected!!", value, calibrated, DeviceName));
        }

        public void SetXRayCurrentCal(float slope, float offset)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetXRayCurrentCal({0},{1})", slope, offset));

                CmdSetCurrentCal cmd = (CmdSetCurrentCal)SubmitCommand(new CmdSetCurrentCal(slope, offset));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
            }
            else
                TraceMessage(String.Format("SetXRayCurrentCal({0},{1}) not sent, {2} is disconnected!!", slope, offset, DeviceName));
        }

        /// <summary>
        /// When disconnected this returns 0, the same as a real reading of 0, so IsConnected has to
        /// be checked to tell them apart.
        /// </summary>
        public int GetXRayVoltage(bool calibrated)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetXRayVoltage({0})", calibrated));

                CmdGetVoltage cmd = (CmdGetVoltage)SubmitCommand(new CmdGetVoltage(calibrated));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return cmd.xrayVoltage;
            }
            else
            {
                TraceMessage(String.Format("GetXRayVoltage({0}) not sent, {1} is disconnected!!", calibrated, DeviceName));
            }
            return 0;
        }

        public int GetXRayCurrent(bool calibrated)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("GetXRayCurrent({0})", calibrated));

                CmdGetCurrent cmd = (CmdGetCurrent)SubmitCommand(new CmdGetCurrent(calibrated));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return cmd.xrayCurrent;
            }
            else
                TraceMessage(String.Format("GetXRayCurrent({0} not sent, {1} is disconnected!!)", calibrated, DeviceName));
            return 0;
        }

        /// <summary>
        /// Returns false both when disconnected and when the device reports false.
        /// </summary>
        public bool GetXRayStatus()
        {
            if (IsConnected())
            {
                TraceMessage("GetXRayStatus()");

                CmdGetStatus cmd = (CmdGetStatus)SubmitCommand(new CmdGetStatus());
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return cmd.xrayStatus;
            }
            else
            {
                TraceMessage(String.Format("GetXRayStatus() not sent, {0} is disconnected!!", DeviceName));
                return false;
            }
        }

        /// <summary>
        /// Unlike the voltage and current methods, this and the next two commands write a trace
        /// only when they are skipped, not when sent.
        /// </summary>
        public void SetXRayEnable(bool enable)
        {
            if (IsConnected())
            {
                CmdEnableXRay cmd = (CmdEnableXRay)SubmitCommand(new CmdEnableXRay(enable));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
            }
            else
                TraceMessage(String.Format("SetXRayEnable() not sent, {0} is disconnected!!", DeviceName));
        }

        public void SetSolenoid(bool enable)
        {
            if (IsConnected())
            {
                CmdSetSolenoid cmd = (CmdSetSolenoid)SubmitCommand(new CmdSetSolenoid(enable));
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
            }
            else
                TraceMessage(String.Format("SetSolenoid() not sent, {0} is disconnected!!", DeviceName));
        }

        public bool GetFanStatus()
        {
            if (IsConnected())
            {
                CmdGetFanStatus cmd = (CmdGetFanStatus)SubmitCommand(new CmdGetFanStatus());
                cmd.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmd.Status;
                return cmd.fanStatus;
            }
            else
            {
                TraceMessage(String.Format("GetFanStatus() not sent, {0} is disconnected!!", DeviceName));
                return false;
            }
        }

        /// <summary>
        /// The interlock getters send no command: they report success in CMDStatus and test bits of
        /// the cached register. A bit counts as set only if the masked value equals the mask; for
        /// example, register 0x0804 gives true here (bit 0x4 set) while 0x0800 gives false.
        /// </summary>
        public bool GetKeyStatus()
        {
            if (IsConnected())
            {
                CMDStatus = (int)EnumHardwareStatus.success;

                if ((INTERLOCK_KEY_LOCK_MASK & xrayInterlockStatusReg) == INTERLOCK_KEY_LOCK_MASK)
                    return true;

                return false;
            }
            else
            {
                TraceMessage(String.Format("GetKeyStatus() not sent, {0} is disconnected!!", DeviceName));
                return false;
            }
        }

        /// <summary>
        /// True only when all six bits of 0xF804 are set. Example: 0xFC04 passes (the arm bit 0x400
        /// is extra and ignored), while 0xF004 fails because the door bit 0x800 is clear.
        /// </summary>
        public bool GetInterlockStatus()
        {
            if (IsConnected())
            {
                CMDStatus = (int)EnumHardwareStatus.success;

                if (INTERLOCK_COMPLETE_MASK == (INTERLOCK_COMPLETE_MASK & xrayInterlockStatusReg))
                    return true;

                return false;
            }
            else
            {
                TraceMessage(String.Format("GetInterlockStatus() not sent, {0} is disconnected!!", DeviceName));
                return false;
            }
        }

        public bool GetInterlockDoorSwitchStatus()
        {
            if (IsConnected())
            {
                CMDStatus = (int)EnumHardwareStatus.success;

                if ((INTERLOCK_DOOR_MASK & xrayInterlockStatusReg) == INTERLOCK_DOOR_MASK)
                    return true;

                return false;
            }
            else
            {
                TraceMessage(String.Format("GetInterlockDoorSwitchStatus() not sent, {0} is disconnected!!", DeviceName));
                return false;
            }
        }

        public bool GetInterlockSideSwitchStatus()
        {
            if (IsConnected())
            {
                CMDStatus = (int)EnumHardwareStatus.success;

                if ((INTERLOCK_SIDE_DOOR_MASK & xrayInterlockStatusReg) == INTERLOCK_SIDE_DOOR_MASK)
                    return true;

                return false;
            }
            else
            {
                TraceMessage(String.Format("GetInterlockSideSwitchStatus() not sent, {0} is disconnected!!", DeviceName));
                return false;
            }
        }

        public bool GetInterlockBackSwitchStatus()
        {
            if (IsConnected())
            {
                CMDStatus = (int)EnumHardwareStatus.success;

                if ((INTERLOCK_BACK_DOOR_MASK & xrayInterlockStatusReg) == INTERLOCK_BACK_DOOR_MASK)
                    return true;

                return false;
            }
            else
            {
                TraceMessage(String.Format("GetInterlockBackSwitchStatus() not sent, {0} is disconnected!!", DeviceName));
                return false;
            }
        }

        public bool GetInterlockFilterWheelSwitchStatus()
        {
            if (IsConnected())
            {
                CMDStatus = (int)EnumHardwareStatus.success;

                if ((INTERLOCK_FW_DOOR_MASK & xrayInterlockStatusReg) == INTERLOCK_FW_DOOR_MASK)
                    return true;

                return false;
            }
            else
            {
                TraceMessage(String.Format("GetInterlockFilterWheelSwitchStatus() not sent, {0} is disconnected!!", DeviceName));
                return false;
            }
        }

        public bool GetInterlockThermalSwitchStatus()
        {
            if (IsConnected())
            {
                CMDStatus = (int)EnumHardwareStatus.success;

                if ((INTERLOCK_THERMAL_DOOR_MASK & xrayInterlockStatusReg) == INTERLOCK_THERMAL_DOOR_MASK)
                    return true;

                return false;
            }
            else
            {
                TraceMessage(String.Format("GetInterlockThermalSwitchStatus() not sent, {0} is disconnected!!", DeviceName));
                return false;
            }
        }

        /// <summary>
        /// Tests the arm-button bit 0x400, which the complete-interlock check does not include.
        /// </summary>
        public bool GetIsArmedStatus()
        {
            if (IsConnected())
            {
                CMDStatus = (int)EnumHardwareStatus.success;

                if ((INTERLOCK_ARM_BTN_MASK & xrayInterlockStatusReg) == INTERLOCK_ARM_BTN_MASK)
                    return true;

                return false;
            }
            else
            {
                TraceMessage(String.Format("GetIsArmedStatus() not sent, {0} is disconnected!!", DeviceName));
                return false;
            }
        }

        /// <summary>
        /// Every message from this class that goes through here gets an "XRay." prefix under one
        /// fixed tracer mask; ProcessRDPacket's parsing messages use m_DebugDeviceParseFuncMask
        /// instead.
        /// </summary>
        public void TraceMessage(string msg)
        {
            this.DebugTracer.TraceMessage(new DebugTracerMask(7), String.Format("XRay.{0}", msg));
        }
    }
}
