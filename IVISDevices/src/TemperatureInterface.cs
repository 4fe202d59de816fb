/*
 * Runs the temperature controller as a single process-wide device object over three named pipes.
 * CreateOnlyInstance builds it and starts debug tracing, GetTemperatureInterfaceInstance hands it
 * out, and Disconnect tears it down and clears the static so it can be created again. Each set or
 * get request wraps a command object from CTempCommand.cs, submits it and copies its Status into
 * CMDStatus. The current temperature is never requested: ProcessRDPacket decodes binary "SD"
 * records from the read pipe into a static field, which GetTemperature returns and
 * ResetStatusCache clears.
 */
using System;
using MileVia.MultiPortDevice;
using System.IO;
using MileVia.UtilDebugTracer;

namespace IVISDevices
{
    ///<summary>Derived from DeviceBase class. This class controls the temperature controller rack via the named pipe</summary>
    ///
    ///<remarks>CCD Temperature Controller is a kind of device that offer character protocols to interface with and hence there are no ambiguities in the naming of the commands.<remarks>
    public class TemperatureInterface : DeviceBase, IDisposable
    {
        //Make sure this is thread safe:
        private static TemperatureInterface _tempInterface = null;
        /// <summary>
        /// Guards both creation and lookup of the static instance.
        /// </summary>
        private static object syncRoot = new object();
        //The current temperature in celsius. This is updated by the temperature controller.
        private static float dCurrentTemperature;

        /// <summary>The unique constructor for the TemperatureInterface class</summary>
        /// 
        /// <remarks>This will assign the device Id, name of the corresponding named pipes used for communicating with the DeviceMgr and initialization of the baseclass.<remarks>
        private TemperatureInterface()
            : base(TempCommandConstants.DEVICE_ID,
                    new String[] { TempCommandConstants.NAMED_PIPE_IN_PORT, TempCommandConstants.NAMED_PIPE_EV_PORT, TempCommandConstants.NAMED_PIPE_RD_PORT })
        {
        }

        /// <summary>
        /// Returns null before CreateOnlyInstance runs and again after Disconnect.
        /// </summary>
        public static TemperatureInterface GetTemperatureInterfaceInstance()
        {
            lock (syncRoot)
            {
                return _tempInterface;
            }
        }

        /// <summary>
        /// The null check runs before the lock and again inside it, so of two threads racing here
        /// only the first builds an instance.
        /// </summary>
        public static void CreateOnlyInstance()
        {
            if (_tempInterface == null)
            {
                lock (syncRoot)
                {
                    if (_tempInterface != null)
                        return;
                    _tempInterface = new TemperatureInterface();

                    if (_tempInterface != null)
                    {
                        // Callers of GetTemperatureInterfaceInstance block on the same lock until
                        // tracing has begun.
                        _tempInterface.UpdateDebugOptions(false);
                        _tempInterface.DebugTracer.Begin(); // this should be done before anything for collecting all messages to a log file 
                    }
                }
            }
        }

        public override string DeviceName
        {
            get { return TempCommandConstants.DEVICE_NAME; }
        }

        public override int GetDeviceNumber()
        {
            return TempCommandConstants.DEVICE_ID;
        }

        public override bool Disconnect()
        {
            // Acts on the static instance, not on this, so a second call finds it null and only
            // returns true. The order is base disconnect, stopping the tracer, Dispose, then
            // clearing the static so CreateOnlyInstance can build a new instance.
            if (_tempInterface != null)
            {
                base.Disconnect();
                _tempInterface.DebugTracer.Terminate();

                _tempInterface.Dispose();
                _tempInterface = null;
            }
            return true;
        }

        protected override void ProcessRDPacket(CPacket pkt)
        {
            //ProcessRD is valid for TemperatureInterface whose command set is not ambiguous and there is no hope of a response
            //by IDevice::ParseRDPacket().
            // assuming that one response can't cross other response border and that SDAT is not crossing the border too.
            lock (this)
            {
                // Packets are handled one at a time under lock(this), and a null packet is
                // ignored. The first packet is copied into the pending buffer and later ones are
                // appended, so a record split across packets is decoded once the rest arrives.
                if (pkt != null)
                {
                    if (m_UnFinishedPacket == null)
                        m_UnFinishedPacket = new CPacket(pkt);
                    else
                        m_UnFinishedPacket.Append(pkt.CommandBytes, pkt.CommandLength);

                    if (m_UnFinishedPacket.CommandLength > 0)
                    {
                        // The reader covers only the first CommandLength bytes of the pending
                        // buffer.
                        BinaryReader br = new BinaryReader(new MemoryStream(m_UnFinishedPacket.CommandBytes, 0, m_UnFinishedPacket.CommandLength));
                        // Offset of the first byte not yet consumed by a complete record;
                        // everything from here on is kept for the next call.
                        long savedPosition = 0;
                        if (br != null)
                        {
                            try
                            {
                                while (br.BaseStream.Position < br.BaseStream.Length)
                                {
                                    bool bSearchByteFound = false;
                                    byte data = br.ReadByte();
                                    // Scans byte by byte for 0x53 0x44 ("SD"). After an 'S' whose
                                    // next byte is not 'D', that byte is tested again as a
                                    // possible 'S', so "SSD" still matches at the second 'S'.
                                    while (bSearchByteFound == false)
                                    {
                                        if (data == 0x53)     //'S' 1 st Search
                                        {
                                            data = br.ReadByte();
                                            if (data == 0x44)   //'D' 2 nd search
                                                bSearchByteFound = true;
                                        }
                                        else
                                        {
                                            data = br.ReadByte();
                                            // While bytes are being skipped, savedPosition moves
                                            // past them (not past the byte just read, which may
                                            // start the marker) so they are dropped from the kept
                                            // tail.
                                            savedPosition = br.BaseStream.Position - 1;
                                        }
                                    }
                                    // found "SD" in the starting bytes
                                    if (bSearchByteFound)
                                    {
                                        // After the marker, BinaryReader reads 12 bytes
                                        // little-endian: a UInt32 sensor ID, a UInt32 millisecond
                                        // count and a Single temperature, so a record is 14 bytes
                                        // with the marker. If the stream ends inside them,
                                        // EndOfStreamException is thrown before savedPosition
                                        // moves.
                                        uint nSensorID = br.ReadUInt32();
                                        double dTimeSeconds = MultiPortDevice.ConvertMilliSecondsToSeconds(br.ReadUInt32());
                                        dCurrentTemperature = br.ReadSingle();
                                        // Advanced only after a whole record, so a partial record
                                        // stays in the kept tail.
                                        savedPosition = br.BaseStream.Position;
                                        TraceMessage(string.Format("TemperatureDevice received {0}C Time: {1}s", dCurrentTemperature, dTimeSeconds));
                                    }
                                    else
                                        m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, string.Format("TemperatureDevice.ProcessRDPacket No header"));
                                }
                            }
                            catch (EndOfStreamException eosx)
                            {
                                // Running out of bytes mid-marker or mid-record ends the scan
                                // here, while an exact end after a record leaves the loop
                                // normally.
                                m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, "TemperatureDevice.ProcessRDPacket: End of Stream " + eosx.Message);
                            }
                        }

                        // Worked example: 20 bytes hold one full record, then "SD" plus 4 bytes.
                        // The first record moves savedPosition to 14, the second throws at its
                        // time field, and Newsize = 20 - 14 = 6 bytes are kept.
                        long Newsize = br.BaseStream.Length - savedPosition;
                        if (Newsize > 0)
                        {
                            byte[] tempbuf = new byte[Newsize];
                            System.Array.Copy(m_UnFinishedPacket.CommandBytes, savedPosition, tempbuf, 0, Newsize);
                            if (Newsize > 2)
                                m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, string.Format("TemperatureDevice: End of Stream, Trimmed to Newsize={0} Starting with {1:X} {2:X}", Newsize, tempbuf[0], tempbuf[1]));
                            else
                                m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, string.Format("TemperatureDevice: End of Stream, Trimmed to Newsize={0}", Newsize));
                            // Reset then Append replaces the buffer's contents with the tail, so
                            // the next packet is appended after it.
                            m_UnFinishedPacket.Reset();
                            m_UnFinishedPacket.Append(tempbuf);
                        }
                        else
                        {
                            m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, string.Format("TemperatureDevice: End of Stream, Trimmed to Newsize={0}", Newsize));
                            // With nothing left over, the buffer is emptied but kept, so the next
                            // packet is appended to it rather than copied.
                            m_UnFinishedPacket.Reset();
                        }
                    }
                    else
                        m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, string.Format("TemperatureDevice.ProcessRDPacket nothing to parse"));

                }
            }
        }

        protected override void ResetStatusCache()
        {
            base.ResetStatusCache();
            // Also clears the static temperature, so GetTemperature reports 0 until a new SD
            // record arrives.
            dCurrentTemperature = 0;
        }

        #region Interface methods

        public void SetTempEnable(bool enable)
        {
            // Each request method sends only while connected. Otherwise it traces, leaves
            // CMDStatus unchanged and returns a default.
            if (IsConnected())
            {
                TraceMessage(string.Format("SetTempEnable({0})", enable));
                // SubmitCommand's result is cast back to the submitted type to reach its fields,
                // and CMDStatus then records the status parsed from the reply.
                CmdEnableTemp cmdtempEnable = (CmdEnableTemp)this.SubmitCommand(new CmdEnableTemp(enable));
                cmdtempEnable.ThrowExceptionIfReplyError();
                this.CMDStatus = (int)cmdtempEnable.Status;
            }
            else
                TraceMessage(string.Format("SetTempEnable({0}) not sent, {1} is disconnected!!", enable, DeviceName));
        }

        public bool GetTempEnableStatus()
        {
            if (IsConnected())
            {
                TraceMessage("GetTempEnableStatus()");
                CmdGetEnableStatus cmdGetEnableStatus = (CmdGetEnableStatus)this.SubmitCommand(new CmdGetEnableStatus());
                cmdGetEnableStatus.ThrowExceptionIfReplyError();
                this.CMDStatus = (int)cmdGetEnableStatus.Status;
                // The value ParseReply stored, or false if the reply did not echo GET_ENABLE.
                return cmdGetEnableStatus.heaterEnabled;
            }
            else
                TraceMessage(string.Format("GetTempEnableStatus() not sent, {0} disconnected!!", DeviceName));
            return false;
        }

        public int ReadThermistor()
        {
            if (IsConnected())
            {
                TraceMessage(string.Format("ReadThermistor()"));
                CmdReadThermistor cmdReadThermistor = (CmdReadThermistor)this.SubmitCommand(new CmdReadThermistor());
                cmdReadThermistor.ThrowExceptionIfReplyError();
                this.CMDStatus = (int)cmdReadThermistor.Status;
                // Returns 0 when the reply did not echo READ_THERMISTOR or its value failed to
                // parse.
                return cmdReadThermistor.thermistorValue;
            }
            else
                TraceMessage(string.Format("ReadThermistor() not sent, {0} disconnected!!", DeviceName));

            //Return a value indicating a faulty thermistor.
            return 1;
        }

        public void SetTemperatureSetPoint(float setpoint)
        {
            if (IsConnected())
            {
                TraceMessage(string.Format("SetTemperatureSetPoint({0})", setpoint));
                CmdSetTemperatureSetpoint cmdSetTemperatureSetpoint = (CmdSetTemperatureSetpoint)this.SubmitCommand(new CmdSetTemperatureSetpoint(setpoint));
                cmdSetTemperatureSetpoint.ThrowExceptionIfReplyError();
                this.CMDStatus = (int)cmdSetTemperatureSetpoint.Status;
            }
            else
                TraceMessage(string.Format("SetTemperatureSetPoint({0}) not sent, {1} disconnected!!", setpoint, DeviceName));
        }

        public float GetTemperatureSetPoint()
        {
            if (IsConnected())
            {
                TraceMessage(string.Format("GetTemperatureSetPoint()"));
                CmdGetTemperatureSetpoint cmdGetTemperatureSetpoint = (CmdGetTemperatureSetpoint)this.SubmitCommand(new CmdGetTemperatureSetpoint());
                cmdGetTemperatureSetpoint.ThrowExceptionIfReplyError();
                this.CMDStatus = (int)cmdGetTemperatureSetpoint.Status;
                // Returns the setpoint parsed from the reply, or 0 when it did not match.
                return cmdGetTemperatureSetpoint.setPoint;
            }
            else
                TraceMessage(string.Format("GetTemperatureSetPoint() not sent, {0} disconnected!!", DeviceName));

            return 0f;
        }

        public float GetTemperature()
        {
            if (IsConnected())
            {
                TraceMessage(string.Format("GetTemperature()"));
                // No command is sent. The value comes from the last SD record decoded by
                // ProcessRDPacket, and CMDStatus is set to success without contacting the device.
                this.CMDStatus = (int)(EnumHardwareStatus.success);
                return dCurrentTemperature;                    
            }
            else
                TraceMessage(string.Format("GetTemperature() not sent, {0} disconnected!!", DeviceName));
            // When disconnected this returns 0, the same value ResetStatusCache leaves.
            return 0f;
        }
        #endregion

        /// <summary>
        /// Prefixes each message with "Temperature." before passing it to the debug tracer.
        /// </summary>
        private void TraceMessage(String msg)
        {
            //7 is DebugTracerMask.PirMask which is used by other libraries.
            this.DebugTracer.TraceMessage(new DebugTracerMask(7),
                String.Format("Temperature.{0}", msg));
        }

    }
}
