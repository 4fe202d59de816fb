/*
 * Drives one digital/analog I/O controller through a single shared instance. CreateOnlyInstance
 * builds the object, and its base constructor opens the three named pipes and starts connecting.
 * GetDAIOInterfaceInstance hands out that object, or null. Each command method checks the
 * connection, submits a typed command, throws on a reply error and stores the reply status in
 * CMDStatus. Data on the read port arrives through ProcessRDPacket, which reassembles fixed-size
 * records across calls and keeps the last door state in a static flag. After Disconnect,
 * CreateOnlyInstance must run again before an instance is available.
 */
using System;
using MileVia;
using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;
using System.IO;

namespace IVISDevices
{
    public class DAIOInterface : DeviceBase, IDisposable
    {

        /// <summary>
        /// Each value is sent as its integer position, so innerLedDac goes out as 1 and outerLedDac
        /// as 2; maxNumDacs equals the number of entries before it.
        /// </summary>
        public enum eDac { xfoPowerDac, innerLedDac, outerLedDac, maxNumDacs };
        /// <summary>
        /// Light channels for SetLEDEnable, sent as their integer position (darkBoxLed goes out as
        /// 4); maxNumLeds equals the number of channels before it.
        /// </summary>
        public enum eLed
        {
            xfoPowerLed,
            innerLed,
            outerLed,
            fovProjectorLed,
            darkBoxLed,
            xfoTopIllumLed,
            maxNumLeds
        };


        /// <summary>
        /// Shared instance: null until CreateOnlyInstance runs, and null again after Disconnect.
        /// </summary>
        private static DAIOInterface _digitalAnalogIO = null;
        private static Object syncRoot = new Object();
        /// <summary>
        /// Private, so instances come only from CreateOnlyInstance. The base constructor resets the
        /// status cache, hooks the error and event handlers and starts connecting over the input,
        /// event and read pipes named here.
        /// </summary>
        private DAIOInterface() : base(DAIOCommandConstants.DEVICE_ID, new string[] { "DAIO_in_pipe", "DAIO_ev_pipe", "DAIO_rd_pipe" }) { }

        /// <summary>
        /// Returns the current shared instance without creating one, so it yields null before
        /// CreateOnlyInstance and after Disconnect.
        /// </summary>
        public static DAIOInterface GetDAIOInterfaceInstance()
        {
            lock (syncRoot)
                return _digitalAnalogIO;
        }

        /// <summary>
        /// Creates the shared instance at most once; the new object then gets its debug options and
        /// a started tracer.
        /// </summary>
        public static void CreateOnlyInstance()
        {
            // The first check is done outside the lock and repeated inside it, so of two callers
            // that both see null only the first creates an instance.
            if (_digitalAnalogIO == null)
            {
                lock (syncRoot)
                {
                    if (_digitalAnalogIO != null)
                        return;
                    _digitalAnalogIO = new DAIOInterface();
                    if (_digitalAnalogIO != null)
                    {
                        // Tracer setup happens inside the lock, so a caller of
                        // GetDAIOInterfaceInstance, which takes the same lock, never gets an
                        // instance whose tracer has not begun.
                        _digitalAnalogIO.UpdateDebugOptions(false);
                        _digitalAnalogIO.DebugTracer.Begin();
                    }
                }
            }
        }

        /// <summary>
        /// Used as the device name in the base class's trace messages and in the disconnected
        /// messages below.
        /// </summary>
        public override string DeviceName { get { return "DAIO"; } }

        /// <summary>
        /// Returns the same identifier the constructor passes to the base class.
        /// </summary>
        public override int GetDeviceNumber()
        {
            return DAIOCommandConstants.DEVICE_ID;
        }

        /// <summary>
        /// Acts on the shared instance. base.Disconnect resets the status cache, which also clears
        /// the door flag through the override below; then the tracer stops, the object is disposed
        /// and the static is cleared. Returns true whether or not an instance existed.
        /// </summary>
        public override bool Disconnect()
        {
            if (_digitalAnalogIO != null)
            {
                base.Disconnect();
                _digitalAnalogIO.DebugTracer.Terminate();
                _digitalAnalogIO.Dispose();
                _digitalAnalogIO = null;
            }
            return true;
        }

        /////////////////////////////
        // RD port support ///////
        /////////////////////////////
        private static bool bDoorStatus = false;

        // This method is intended to parse the packet of events or status and store in the cache values
        // Callback - don't allow unhandled exceptions propagate to outer callback
        protected override void ProcessRDPacket(CPacket pkt)
        {
            // The lock on this keeps the reassembly buffer consistent when read-port packets
            // arrive on overlapping calls.
            lock (this)
            {
                if (pkt != null)
                {
                    // m_UnFinishedPacket holds bytes left over from earlier calls. New bytes are
                    // appended, so a record split across packets is parsed once its tail arrives.
                    if (m_UnFinishedPacket == null)
                        m_UnFinishedPacket = new CPacket(pkt);
                    else
                        m_UnFinishedPacket.Append(pkt.CommandBytes, pkt.CommandLength);


                    if (m_UnFinishedPacket.CommandLength > 0)
                    {
                        BinaryReader br = new BinaryReader(new MemoryStream(m_UnFinishedPacket.CommandBytes, 0, m_UnFinishedPacket.CommandLength));
                        // Everything before iEnd is dropped when the buffer is trimmed below;
                        // everything from iEnd on is kept for the next call.
                        long iEnd = 0; // end of last packet
                        if (br != null)
                        {
                            try
                            {
                                // Each pass consumes one record: skip to an 'S' followed by 'D',
                                // then read a 4-byte id, a 4-byte millisecond time and a 4-byte
                                // status, 14 bytes from the 'S' in all. Running out of bytes
                                // anywhere throws EndOfStreamException, which ends parsing with
                                // iEnd still at the last complete record.
                                while (br.BaseStream.Position < br.BaseStream.Length)
                                {
                                    bool bHeader = false;
                                    byte ch = br.ReadByte();
                                    // The loop ends only when a header is found or when the
                                    // end-of-stream exception is thrown.
                                    while (!bHeader)
                                    {

                                        if (ch == 'S') // look for 'SDTM'
                                        {
                                            // Only the 'S' and the byte after it are matched. If
                                            // that byte is not 'D' it becomes the next candidate,
                                            // so "SSD" still finds a header at the second 'S'.
                                            ch = br.ReadByte();
                                            bHeader = (ch == 'D');
                                        }
                                        else
                                        {
                                            // Bytes before a header are skipped, and iEnd moves
                                            // past them (not past the byte just read, which may
                                            // start a header) so they are dropped when the buffer
                                            // is trimmed.
                                            ch = br.ReadByte();
                                            iEnd = br.BaseStream.Position - 1;
                                        }

                                    }
                                    if (bHeader)
                                    {
                                        br.ReadUInt32(); // SDTM event id 
                                        // The time field is read as an unsigned millisecond count
                                        // and converted to seconds, which is used only in the
                                        // trace.
                                        double eventTime = MileVia.MultiPortDevice.MultiPortDevice.ConvertMilliSecondsToSeconds(br.ReadUInt32());
                                        int status = br.ReadInt32();

                                        // The record is complete, so iEnd moves past it; a record
                                        // cut short above never reaches this line and stays in the
                                        // buffer.
                                        iEnd = br.BaseStream.Position;
                                        // A status of 0 sets the door flag true; any other value
                                        // sets it false.
                                        if (status == 0)
                                            bDoorStatus = true;
                                        else
                                            bDoorStatus = false;
                                        TraceMessage(String.Format("DAIODevice received {0} Time: {1}s", bDoorStatus, eventTime));
                                    }
                                    else
                                    {
                                        m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, "DAIODevice.ProcessRDPacket No header");
                                    }
                                }
                            }
                            catch (EndOfStreamException eosex)
                            {
                                m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask,
                                    "DAIODevice.ProcessRDPacket: End of Stream " + eosex.Message);
                            }
                        }
                        // Example: a 20-byte buffer with one full record at offset 0 and six bytes
                        // of the next gives iEnd 14 and newsize 6, so those six bytes are kept for
                        // the next call.
                        long newsize = br.BaseStream.Length - iEnd;
                        if (newsize > 0)
                        {
                            byte[] newbytearray = new byte[newsize];
                            Array.Copy(m_UnFinishedPacket.CommandBytes, iEnd, newbytearray, 0, newsize);
                            // The first two leftover bytes are printed in hex only when more than
                            // two bytes remain.
                            if (newsize > 2)
                                m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask,
                                    String.Format("DAIODevice: End of Stream, Trimmed to Newsize={0} Starting with {1:X} {2:X}",
                                                newsize, newbytearray[0], newbytearray[1]));
                            else
                                m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask,
                                    String.Format("DAIODevice: End of Stream, Trimmed to Newsize={0}", newsize));


                            // Reset then Append replaces the buffer with just the unconsumed tail.
                            m_UnFinishedPacket.Reset();
                            m_UnFinishedPacket.Append(newbytearray);
                        }
                        else
                        {
                            m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask,
                                    String.Format("DAIODevice: End of Stream, Trimmed to Newsize={0}", newsize));
                            // Every byte was consumed, so the buffer is emptied.
                            m_UnFinishedPacket.Reset();
                        }
                    }
                    else
                    {
                        m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, "DAIODevice.ProcessRDPacket nothing to parse");
                    }
                }
            }
        }

        /// <summary>
        /// Besides the base fields, clears the cached door flag; the base constructor, Disconnect
        /// and OnConnect all go through here.
        /// </summary>
        protected override void ResetStatusCache()
        {

            base.ResetStatusCache();

            bDoorStatus = false;
        }


        /////////////////////////////
        // Commands ///////
        /////////////////////////////


        public void SetIO(uint PortNo, bool state)
        {
            // When disconnected, nothing is sent and nothing is traced.
            if (IsConnected())
            {
                // The bool is sent as the integer 1 or 0.
                int iState = 0;
                if (state == true)
                    iState = 1;

                // PortNo is narrowed to a byte; in an unchecked context only the low 8 bits
                // survive, so 257 goes out as port 1.
                CmdSetIO cmdReply = (CmdSetIO)SubmitCommand(new CmdSetIO((byte)PortNo, iState));
                cmdReply.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmdReply.Status;
            }
        }

        /// <summary>
        /// Reads one input from the device. When disconnected it returns false without sending or
        /// tracing, the same value as an input that reads false.
        /// </summary>
        public bool GetIO(uint PortNo)
        {
            if (IsConnected())
            {
                CmdGetIO cmdReply = (CmdGetIO)SubmitCommand(new CmdGetIO((byte)PortNo));
                cmdReply.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmdReply.Status;
                return cmdReply.State;
            }

            return false;
        }

        //version 4.8.2 extended to handle 3 dac's
        public void SetLEDPower(eDac dac, float value, bool calibrated)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetLEDPower({0},{1},{2})",dac,value, calibrated));
                // The enum position is the DAC index sent, so outerLedDac goes out as 2; the
                // calibrated flag travels with the value.
                CmdSetLightPwr cmdReply = (CmdSetLightPwr)SubmitCommand(new CmdSetLightPwr((int)dac, value, calibrated));
                cmdReply.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmdReply.Status;
            }
            else
                TraceMessage(
                    String.Format("SetLEDPower({0},{1},{2}) not sent, {3} is disconnected!!", dac, value, calibrated, DeviceName));
        }

        public void SetLEDEnable(eLed led, bool onOff)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("SetLEDEnable({0},{1})",led, onOff));
                CmdSetLightEnable cmdReply = (CmdSetLightEnable)SubmitCommand(new CmdSetLightEnable((int)led, onOff));
                cmdReply.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmdReply.Status;
            }
            else
                TraceMessage(
                    String.Format("SetLEDEnable({0},{1} not sent, {2} is disconnected!!)", led, onOff, DeviceName));
        }

        public  void EnablePowerStrip(bool onOff)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("EnablePowerStrip({0})", onOff));
                // Same send, check and record-status sequence as the LED commands; when
                // disconnected only a trace line is written.
                CmdPowerStripEnable cmdReply = (CmdPowerStripEnable)SubmitCommand(new CmdPowerStripEnable(onOff));
                cmdReply.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmdReply.Status;
            }
            else
                TraceMessage(
                    String.Format("EnablePowerStrip({0}) not sent, {1} is disconnected!!)", onOff, DeviceName));
        }

        public void EnableDoorLock(bool onOff)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("EnableDoorLock({0})", onOff));
                CmdDoorLockEnable cmdReply = (CmdDoorLockEnable)SubmitCommand(new CmdDoorLockEnable(onOff));
                cmdReply.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmdReply.Status;
            }
            else
                TraceMessage(
                    String.Format("EnableDoorLock({0}) not sent, {1} is disconnected!!", onOff, DeviceName));
        }

        /// <summary>
        /// Asks the device for the door state with a command and returns the reply's doorClosed
        /// value; the flag kept by ProcessRDPacket is not consulted. When disconnected it traces
        /// and returns false.
        /// </summary>
        public bool GetDoorStatus()
        {
            if (IsConnected())
            {
                TraceMessage("GetDoorStatus()");
                CmdGetDoorStatus cmdReply = (CmdGetDoorStatus)SubmitCommand(new CmdGetDoorStatus());
                cmdReply.ThrowExceptionIfReplyError();
                CMDStatus = (int)cmdReply.Status;
                return cmdReply.doorClosed;
            }
            else
                TraceMessage(
                    String.Format("GetDoorStatus() not sent, {0} is disconnected!!", DeviceName));

            return false;
        }

        /// <summary>
        /// Every trace line from this class goes out under mask 7 with a "DAIO." prefix.
        /// </summary>
        private void TraceMessage(string msg)
        {
            this.DebugTracer.TraceMessage(
                new DebugTracerMask(7),
                String.Format("DAIO.{0}", msg));
        }


    }

}
