/*
 * Drives a serial device from two background threads that share the command queue, the reply
 * queue, the termination and retry events and a buffer of partly received bytes. The port thread
 * opens the port and reopens it on request. It writes queued commands one at a time and pushes
 * every chunk it reads into the reply queue. The data thread pops those chunks and splits them
 * into packets with the subclass's FindEndOfPacket. It passes each packet to ProcessPacket or
 * ProcessUnsolicitedPacket and signals the port thread once the pending command is complete.
 * Connect must run before commands are accepted, and Disconnect or Dispose stops both threads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Ports;
using MileVia.UtilDebugTracer;

namespace MileVia.MultiPortDevice
{
    // in and out port
    public abstract class SerialPortDevice : CDebugTracerDevice, IDisposable
    {
        #region Delegates
        /// <summary>
        /// Signatures for the public events below. CommunicationTimeoutCallback receives the
        /// command whose reply window elapsed. IdleTimeoutCallback receives a running count of idle
        /// periods.
        /// </summary>
        public delegate void ConnectionCallback(string strName);
        public delegate void DisconnectCallback(string strName);
        public delegate void IdleTimeoutCallback(int nIdleCount);
        public delegate void CommunicationTimeoutCallback(CCommand cmd);
        public delegate void CommandReplyErrorDelegate(int nErrorCode, string strReply);

        /// <summary>
        /// Signatures for the error and device events declared at the end of the class. The
        /// network, server and device error events get this class's tracing handlers in
        /// Initialized.
        /// </summary>
        public delegate void OnNetworkErrorDelegate(int nNetworkError);
        public delegate void OnServerErrorDelegate(int nErrorCode, string strMessage);
        public delegate void OnOverflowErrorDelegate(int nDataType);
        public delegate void OnDeviceEventDelegate(double dTime, int nEvent, string strMessage, string strDetail);
        public delegate void OnDeviceErrorDelegate(double dTime, int nEvent, string strMessage, string strDetail);

        // Events
        public event ConnectionCallback OnConnect;
        /// <summary>
        /// Raised by the port thread at the start of a reconnect, with the port name, but only if
        /// Ready was true. Ready is cleared at the same time, so it fires once per lost connection.
        /// </summary>
        public event DisconnectCallback OnConnectLost;
        /// <summary>
        /// Raised by the data thread when nothing arrives in the reply queue within IdleTimeout
        /// milliseconds while the device is connected and already Ready.
        /// </summary>
        public event IdleTimeoutCallback OnIdleTimeout;
        /// <summary>
        /// Raised by the port thread when an asynchronous command's ReadTimeout elapses before the
        /// command completed. By then the command is marked completed with an empty ReplyString.
        /// </summary>
        public event CommunicationTimeoutCallback OnCommunicationTimeOut;
        /// <summary>
        /// Raised from ProcessPacket when ParseForErrorCode returns a nonzero code. The message
        /// argument is always an empty string here.
        /// </summary>
        public event CommandReplyErrorDelegate OnCommandReplyError;
        #endregion

        /// <summary>
        /// Guards Dispose(bool), so the thread shutdown and queue disposal run at most once.
        /// </summary>
        private bool m_Disposed;
        #region Fields
        /// <summary>
        /// The open port, created and opened by the port thread when the retry event fires. On
        /// termination the port thread closes and disposes it and sets this to null.
        /// </summary>
        private CaliperSerialPort m_IOPort;
        /// <summary>
        /// Null after the parameterless constructor until assigned. The port thread reads it on
        /// every reconnect, and both threads and Disconnect use its PortName in trace text.
        /// </summary>
        private SerialPortConnectionParam m_ConnectionParam;
        /// <summary>
        /// Thread that owns the port: it opens, writes, reads, and handles timeouts and reconnects.
        /// </summary>
        private Thread m_PortProcessingThread;
        /// <summary>
        /// Thread that turns received chunks into packets and reports completed commands back to
        /// the port thread.
        /// </summary>
        private Thread m_DataProcessingThread;
        private bool m_bConnected;
        /// <summary>
        /// Manual-reset, so once set it stays visible to both threads' waits and to the one-second
        /// back-off waits inside the port thread. Connect resets it before starting new threads.
        /// </summary>
        private ManualResetEvent m_EventTermination = new ManualResetEvent(false);

        /// <summary>
        /// Set by the data thread when a packet completes the pending command, which wakes the port
        /// thread's case 4 and frees it to send the next command. Reset before each write, so an
        /// earlier signal cannot end a new command.
        /// </summary>
        private AutoResetEvent m_CommandRepliedEvent = new AutoResetEvent(false);

        // a place to indicated a connection to IO port should be retried
        //   e.g. after exception caught
        private AutoResetEvent m_ConnectionRetryEvent = new AutoResetEvent(true);

        /// <summary>
        /// Counts read completions handled by the port thread, including ones whose EndRead failed,
        /// because it is incremented before EndRead is called.
        /// </summary>
        protected int m_ReadCount;

        /// <summary>
        /// Byte queue trimmed by CheckBufferOverFlow under a lock on itself. Nothing in this class
        /// fills it.
        /// </summary>
        protected Queue<byte> m_Data = new Queue<byte>();
        /// <summary>
        /// Commands waiting to be written. Its QueueNotEmptyEvent wakes the idle port thread, and
        /// every connect attempt empties it.
        /// </summary>
        private CCommandQueue m_commandQueue = new CCommandQueue();

        /// <summary>
        /// Hand-off from the port thread to the data thread. Each entry is a CPacket holding one
        /// read's bytes and the command that was pending when they arrived.
        /// </summary>
        private CCommandQueue m_replyQueue = new CCommandQueue();

        /// <summary>
        /// Function-level trace messages use m_DebugFuncMask. Byte dumps of sent and received data
        /// use m_DebugDataMask.
        /// </summary>
        protected DebugTracerMask m_DebugFuncMask = new DebugTracerMask(7);
        protected DebugTracerMask m_DebugDataMask = new DebugTracerMask(0);

        /// <summary>
        /// Milliseconds the data thread waits for a reply chunk. A value of -1 is an infinite wait,
        /// so until this is changed neither idle events nor the re-raise of OnConnect can occur.
        /// </summary>
        private int m_nIdleTimeout = -1;
        /// <summary>
        /// Accumulates received bytes across reads until FindEndOfPacket finds a packet end. It is
        /// cleared on each connect attempt and when a pending command times out without forcing a
        /// reconnect.
        /// </summary>
        private List<Byte> m_IncompletePacket = new List<Byte>();
        #endregion

        // constructors
        #region constructors
        protected SerialPortDevice()
        {
            // No port parameters yet. The derived constructor or the ConnectionParam setter must
            // supply them before Connect, because the port thread dereferences them.
            m_ConnectionParam = null;

            // A NullReferenceException in these steps is caught and ignored, and any later steps
            // are skipped. For example, if tracing setup throws, Initialized never subscribes the
            // default handlers.
            try
            {
                UpdateDebugOptions(false);
                DebugTracer.Begin();
                Initialized();
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Runs the parameterless constructor first for tracing and handler setup, then stores the
        /// port settings. The port is not opened until Connect starts the port thread.
        /// </summary>
        protected SerialPortDevice(string portName,
            int baudRate,
            Parity parity,
            int dataBits, StopBits stopBits, Handshake handshake) : this()
        {
            m_ConnectionParam = new SerialPortConnectionParam(portName, baudRate, parity, dataBits, stopBits, handshake);
        }

        /// <summary>
        /// Subscribes this class's virtual handlers to its own events. Overrides in subclasses are
        /// therefore called whenever the events fire, alongside any external subscribers.
        /// </summary>
        private void Initialized()
        {
            // Events
            OnConnectLost += new DisconnectCallback(OnConnectLostEvent);
            OnConnect += new ConnectionCallback(OnConnectEvent);

            OnNetworkError += new OnNetworkErrorDelegate(OnNetworkErrorEvent);
            OnServerError += new OnServerErrorDelegate(OnServerErrorEvent);
            OnDeviceError += new OnDeviceErrorDelegate(OnDeviceErrorEvent);
        }

        /// <summary>
        /// Default device-error handler: it only traces, and only strDetail is written. Subclasses
        /// may override it.
        /// </summary>
        public virtual void OnDeviceErrorEvent(double dTime, int nEvent, string strMessage, string strDetail)
        {
            m_DebugTracer.TraceMessage(m_DebugFuncMask, string.Format("SerialPortDevice.OnDeviceError: Message = {0} ",
                strDetail));
        }

        /// <summary>
        /// Default server-error handler: it traces the message text and ignores the error code.
        /// </summary>
        public virtual void OnServerErrorEvent(int nErrorCode, string strMessage)
        {
            m_DebugTracer.TraceMessage(m_DebugFuncMask, string.Format("SerialPortDevice.OnServerError: Message = {0} ",
                strMessage));
        }

        /// <summary>
        /// Default network-error handler: it traces the numeric error.
        /// </summary>
        public virtual void OnNetworkErrorEvent(int nNetworkError)
        {
            m_DebugTracer.TraceMessage(m_DebugFuncMask, string.Format("SerialPortDevice.OnNetworkError: nNetworkError = {0} ",
                nNetworkError));
        }

        /// <summary>
        /// Setting Ready matters beyond tracing. The port thread raises OnConnectLost only when
        /// Ready is true. The data thread re-raises OnConnect on each idle timeout while connected
        /// but not Ready. An override that neither calls this base version nor sets Ready keeps the
        /// device in that state.
        /// </summary>
        protected virtual void OnConnectEvent(string strName)
        {
            m_DebugTracer.TraceMessage( m_DebugFuncMask, string.Format( "SerialPortDevice.OnConnect: port = {0} ", strName ) );
            Ready = true;
        }

        /// <summary>
        /// Default connection-lost handler: it only traces the port name.
        /// </summary>
        public virtual void OnConnectLostEvent(string strName)
        {
            m_DebugTracer.TraceMessage(m_DebugFuncMask, string.Format("SerialPortDevice.OnConnectLost: port = {0} ",
                strName));
        }
        #endregion

        #region overrides
        /// <summary>
        /// Finalizer path that runs the same shutdown as Dispose, including signalling and joining
        /// the threads.
        /// </summary>
        ~SerialPortDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// Suppresses finalization after the explicit shutdown, so the finalizer does not repeat
        /// it.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Shutdown order: signal termination, join the port thread for up to 2 s and the data
        /// thread for up to 1 s, then dispose both queues. The threads wait on the queues' events,
        /// so they are stopped first.
        /// </summary>
        private void Dispose(bool bExplicit)
        {
            if (!m_Disposed)
            {
                if (m_EventTermination != null)
                {
                    // Both threads have the termination event at index 0 of their wait arrays.
                    // Setting it makes them exit, and the port thread closes and disposes the port
                    // on its way out.
                    m_EventTermination.Set();
                    if (m_PortProcessingThread != null && m_PortProcessingThread.IsAlive)
                    {
                        m_PortProcessingThread.Join(2000);
                        m_PortProcessingThread = null;
                    }

                    if (m_DataProcessingThread != null && m_DataProcessingThread.IsAlive)
                    {
                        m_DataProcessingThread.Join(1000);
                        m_DataProcessingThread = null;
                    }

                    m_EventTermination = null;
                }

                // Disposes the command queue, including the event the idle port thread waits on.
                if (m_commandQueue != null)
                {
                    m_commandQueue.Dispose();
                    m_commandQueue = null;
                }

                // Disposes the reply queue whose event the data thread waits on.
                if (m_replyQueue != null)
                {
                    m_replyQueue.Dispose();
                    m_replyQueue = null;
                }

                // Lets the tracer base class release its resources before the object is flagged as
                // disposed.
                base.Dispose();

                m_Disposed = true;
            }
        }

        #endregion

        #region CineController Properties

        /// <summary>
        /// ASCII-encodes the text and wraps it in a synchronous command with the given reply
        /// timeout. It blocks in SubmitCommand and returns the parsed reply string. It returns ""
        /// for an empty string or when SubmitCommand yields null. Unlike the string overload of
        /// SubmitCommand, it does not append a carriage return.
        /// </summary>
        public string SendCustomCommand(string strCommand, int nTimeOut)
        {
            if (strCommand != string.Empty)
            {
                try
                {
                    Encoding ascii = Encoding.ASCII;
                    byte[] asciiBytes = ascii.GetBytes(strCommand);

                    // Create our command that has no timeout,
                    //  but we are simply waiting for a reply.
                    CCommand cmd = new CCommand(ref asciiBytes, true);
                    // While this command is pending, the port thread uses this value as its wait
                    // timeout, so it bounds how long the reply may take.
                    cmd.ReadTimeout = nTimeOut;
                    CCommand reply = SubmitCommand(cmd);
                    if (reply != null)
                    {
                        return reply.ReplyString;
                    }
                }
                catch (NullReferenceException)
                {
                }

            }

            return "";

        }

        #endregion
        #region Properties

        /// <summary>
        /// The port thread reads these settings on every connect attempt, so a new value takes
        /// effect on the next reconnect.
        /// </summary>
        public SerialPortConnectionParam ConnectionParam
        {
            get { return m_ConnectionParam; }
            set { m_ConnectionParam = value; }
        }

        /// <summary>
        /// Case-sensitive match on the Parity names. Any other text, including null, yields Even.
        /// </summary>
        public Parity ConvertStringToParity(string strParity)
        {
            Parity parity = Parity.Even;
            switch (strParity)
            {
                case "Even": parity = Parity.Even; break;
                case "Odd": parity = Parity.Odd; break;
                case "Mark": parity = Parity.Mark; break;
                case "None": parity = Parity.None; break;
                case "Space": parity = Parity.Space; break;
            }
            return parity;
        }

        /// <summary>
        /// Accepts "None", "1", "1.5" and "2". Anything else yields StopBits.None.
        /// </summary>
        public StopBits ConvertStringToStopBits(string strStopBits)
        {
            StopBits stopbits = StopBits.None;
            switch (strStopBits)
            {
                case "None": stopbits = StopBits.None; break;
                case "1": stopbits = StopBits.One; break;
                case "1.5": stopbits = StopBits.OnePointFive; break;
                case "2": stopbits = StopBits.Two; break;
            }
            return stopbits;
        }

        /// <summary>
        /// Case-sensitive match on the Handshake names. Anything else yields None.
        /// </summary>
        public Handshake ConvertStringToHandshake(string strHandshake)
        {
            Handshake handshake = Handshake.None;
            switch (strHandshake)
            {
                case "None": handshake = Handshake.None; break;
                case "RequestToSend": handshake = Handshake.RequestToSend; break;
                case "RequestToSendXOnXOff": handshake = Handshake.RequestToSendXOnXOff; break;
                case "XOnXOff": handshake = Handshake.XOnXOff; break;
            }
            return handshake;
        }

        public void Connect()
        {

            // Does nothing while the port thread is alive. The termination event is reset first,
            // because a set event left over from Disconnect would make both new threads exit on
            // their first wait; the retry event is set, so the new port thread opens the port.
            if (m_PortProcessingThread == null || !m_PortProcessingThread.IsAlive)
            {
                if (m_EventTermination != null)
                {
                    m_EventTermination.Reset();
                }
                m_ConnectionRetryEvent.Set();

                // In simulation there is no port thread. The device is marked connected, the
                // calling thread sleeps 8 seconds, and OnConnect is raised with the name
                // "Simulation".
                if (!Simulation)
                {
                    m_PortProcessingThread = new Thread(PortProcessingThread);
                    if (m_PortProcessingThread != null)
                    {
                        m_PortProcessingThread.Start(this);
                    }
                }
                else
                {
                    IsConnected = true;
                    Thread.Sleep(8000);
                    OnConnect("Simulation");
                }

                // Started in both modes. In simulation, SubmitCommand pushes the command's
                // ReplyString straight into the reply queue, and this thread parses it like real
                // data.
                m_DataProcessingThread = new Thread(DataProcessingThread);
                if (m_DataProcessingThread != null)
                {
                    m_DataProcessingThread.Start(this);
                }
            }
        }

        /// <summary>
        /// Acts only while the port thread is alive, so in simulation it does nothing. The
        /// termination event stays set until the next Connect resets it. The port thread gets up to
        /// 5 s to close the port, the data thread 1 s.
        /// </summary>
        public void Disconnect()
        {
            if (m_PortProcessingThread != null && m_PortProcessingThread.IsAlive &&
                m_EventTermination != null)
            {
                m_EventTermination.Set();
                m_PortProcessingThread.Join(5000);
                m_PortProcessingThread = null;

                m_DataProcessingThread.Join(1000);
                m_DataProcessingThread = null;

                DebugTracer.TraceMessage(m_DebugFuncMask, " DevicePort.Disconnect(" + ConnectionParam.PortName + ") Done."); 
            }

        }

        /// <summary>
        /// Returns the queue's result, or -1 without queuing when not connected. A queued command
        /// is written later by the port thread.
        /// </summary>
        public int AddToCommandQueue(CCommand cmd)
        {
            if (IsConnected)
            {
                return m_commandQueue.PushToEnd(cmd);
            }
            else
            {
                return -1;
            }
        }

        public CaliperSerialPort IOPort
        {
            get { return m_IOPort; }
            set { m_IOPort = value; }
        }

        /// <summary>
        /// Set only inside this class. The port thread sets it after opening the port and clears it
        /// at the start of a reconnect and on termination. Simulation Connect sets it to true.
        /// </summary>
        public bool IsConnected
        {
            get { return m_bConnected; }
            private set { m_bConnected = value; }
        }

        /// <summary>
        /// The data thread reads this on every loop pass, so a change applies from its next wait.
        /// </summary>
        public int IdleTimeout
        {
            get { return m_nIdleTimeout; }
            set { m_nIdleTimeout = value; }
        }

        // internal or protected property for child classes to use
        protected AutoResetEvent CommandRepliedEvent
        {
            get { return m_CommandRepliedEvent; }
        }

        /// <summary>
        /// Setting this from outside makes the port thread close the port, drop queued commands and
        /// partial data, and reopen the port.
        /// </summary>
        public AutoResetEvent ConnectionRetryEvent
        {
            get { return m_ConnectionRetryEvent; }
        }

        /// <summary>
        /// Reports ready exactly when the serial port is connected.
        /// </summary>
        public override bool PortsReady
        {
            get { return IsConnected; }
        }

        
        #endregion

        #region Serial Port Threads
        // waits for serial port status events, action commands
        private static void PortProcessingThread(object port)
        {
            // The argument is the device instance that Connect passed to Thread.Start.
            SerialPortDevice serialDevice = (SerialPortDevice)port;
            if (serialDevice != null)
            {
                if (serialDevice.DebugTracer != null)
                {
                    serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName + " PortProcessingThread Started.");
                }

                // create a separate event for writing to port,
                // because write process takes time, don't use the event for queued command
                AutoResetEvent MoreToWriteEvent = new AutoResetEvent(false);
                // Passed as AsyncState to each BeginRead. SignalIOCompletionCallback sets it,
                // which wakes case 3.
                AutoResetEvent IOCompletedEvent = new AutoResetEvent(false);

                // WaitAny returns the lowest signalled index, so termination outranks reconnect,
                // and reconnect outranks I/O and new commands. The retry event is created
                // signalled, which makes the first pass open the port. Index 2 is the write
                // completion (case 2), index 3 the read completion (case 3).
                WaitHandle[] IdleHandles =
                {
					serialDevice.m_EventTermination, 
					serialDevice.ConnectionRetryEvent,
					MoreToWriteEvent, 
					IOCompletedEvent, 
					serialDevice.CommandRepliedEvent,
					serialDevice.m_commandQueue.QueueNotEmptyEvent
				};

                // Used while a reply is awaited. It omits the command-queue event, so no further
                // command is written until the reply completes the pending command or its
                // ReadTimeout expires into the WaitTimeout case.
                WaitHandle[] PendingHandles =
                {
					serialDevice.m_EventTermination, 
					serialDevice.ConnectionRetryEvent,
					MoreToWriteEvent,
					IOCompletedEvent,
					serialDevice.CommandRepliedEvent
				};

                // One 4096-byte buffer serves every read. Each completed read is wrapped in a
                // CPacket together with its byte count.
                byte[] InBuffer = new byte[4096];
                IAsyncResult InBufferResult = null;
                IAsyncResult OutBufferResult = null;

                // The command written and awaiting a reply. Null means the thread waits on
                // IdleHandles with no timeout.
                CCommand CommandPending = null;

                bool bRunning = true;
                int handle = 0;

                while (bRunning)
                {
                    try
                    {
                        if (CommandPending == null)
                        {
                            handle = WaitHandle.WaitAny(IdleHandles, Timeout.Infinite, false);
                        }
                        else
                        {
                            if (serialDevice.DebugTracer != null)
                            {
                                serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                    string.Format(" PortProcessingThread waiting for {0} reply...", CommandPending.ToString()));
                            }

                            // The timeout is the pending command's ReadTimeout. If it passes with
                            // no other event, WaitAny returns WaitHandle.WaitTimeout.
                            handle = WaitHandle .WaitAny(PendingHandles, CommandPending.ReadTimeout, false);
                        }

                        // respond to events occurred
                        switch (handle)
                        {
                            // Termination: close and dispose the port and clear IsConnected. Once
                            // the loop ends, the thread exits.
                            case 0:	// terminate thread
                                {
                                    if (serialDevice.DebugTracer != null)
                                    {
                                        serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                           " PortProcessingThread terminating...");
                                    }

                                    if (serialDevice.IOPort != null)
                                    {
                                        try
                                        {
                                            if (serialDevice.IOPort.IsOpen)
                                            {
                                                serialDevice.IOPort.Close();
                                            }

                                            serialDevice.IOPort.Dispose();
                                            serialDevice.IOPort = null;
                                        }
                                        finally
                                        {
                                            serialDevice.IOPort = null;
                                        }
                                    }

                                    serialDevice.IsConnected = false;
                                    bRunning = false;
                                }
                                break;

                            // Connect or reconnect: mark disconnected, close an open port, and
                            // report the loss. Then build the port from ConnectionParam if none
                            // exists, open it with RTS raised, discard queued commands and partial
                            // data, raise OnConnect and start the first read. An existing port
                            // that is not open is reopened rather than rebuilt.
                            case 1:	// connect
                                {
                                    serialDevice.IsConnected = false;

                                    if (serialDevice.IOPort != null)
                                    {
                                        if (serialDevice.IOPort.IsOpen)
                                        {
                                            try
                                            {
                                                serialDevice.IOPort.BaseStream.Flush();
                                                serialDevice.IOPort.Close();
                                                serialDevice.IOPort = null;
                                            }
                                            catch
                                            {
                                                serialDevice.IOPort = null;
                                            }
                                        }

                                        try
                                        {
                                            if (serialDevice.DebugTracer != null)
                                            {
                                                serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                                    " Disconnected!");
                                            }

                                            // OnConnectLost fires only for a device that had
                                            // become Ready. Clearing Ready first stops repeated
                                            // retries from raising it again.
                                            if (serialDevice.Ready)
                                            {
                                                serialDevice.Ready = false;
                                                if (serialDevice.OnConnectLost != null)
                                                {
                                                    serialDevice.OnConnectLost(serialDevice.ConnectionParam.PortName);
                                                }
                                            }
                                        }
                                        catch (NullReferenceException)
                                        {
                                        }

                                    }

                                    try
                                    {
                                        if (serialDevice.IOPort == null)
                                        {
                                            serialDevice.IOPort = new CaliperSerialPort(
                                                    serialDevice.ConnectionParam.PortName,
                                                    serialDevice.ConnectionParam.BaudRate,
                                                    serialDevice.ConnectionParam.Parity,
                                                    serialDevice.ConnectionParam.DataBits,
                                                     serialDevice.ConnectionParam.StopBits);
                                            serialDevice.IOPort.Handshake = serialDevice.ConnectionParam.Handshake;
                                        }

                                        if (serialDevice.IOPort != null)
                                        {
                                            if (!serialDevice.IOPort.IsOpen)
                                            {
                                                try
                                                {
                                                    // An open failure is swallowed here. IsConnected
                                                    // then stays false, and the finally block schedules
                                                    // another attempt.
                                                    serialDevice.IOPort.Open();
                                                    serialDevice.IOPort.RtsEnable = true;
                                                }
                                                catch
                                                {
                                                }
                                            }
                                            serialDevice.IsConnected = serialDevice.IOPort.IsOpen;

                                            // Commands queued before this point are dropped and
                                            // never written.
                                            serialDevice.m_commandQueue.RemoveAll();
                                            CommandPending = null;
                                            serialDevice.m_IncompletePacket.Clear();

                                            if (serialDevice.IOPort.IsOpen)
                                            {
                                                if (serialDevice.DebugTracer != null)
                                                {
                                                    serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                                        " Connected!");
                                                }
                                                if (serialDevice.OnConnect != null)
                                                {
                                                    serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                                        " OnConnect!");

                                                    serialDevice.OnConnect(serialDevice.ConnectionParam.PortName);
                                                }

                                                // Reset before the new read, so only that read's
                                                // completion wakes case 3.
                                                IOCompletedEvent.Reset();
                                                InBufferResult = serialDevice.IOPort.BaseStream.BeginRead(
                                                    InBuffer, 0,
                                                    InBuffer.Length,
                                                    serialDevice.SignalIOCompletionCallback,
                                                    IOCompletedEvent);
                                            }
                                        }

                                        OutBufferResult = null;
                                        CommandPending = null;
                                    }
                                    catch (IOException ex)
                                    {
                                        if (serialDevice.DebugTracer != null)
                                        {
                                            serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, ex.Message);
                                        }
                                    }
                                    finally
                                    {
                                        // Runs when the port could not be opened. It waits one
                                        // second and retries, unless termination is signalled
                                        // during that second, in which case the next WaitAny picks
                                        // index 0.
                                        if ((!(serialDevice.IsConnected)) || (!(serialDevice.IOPort.IsOpen)))
                                        {
                                            if (!serialDevice.m_EventTermination.WaitOne(1000, false))
                                            {
                                                serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask,
                                                "SerialPortDevice::PortProcessing Case1:Connection Retry about to send ConnectionRetryEvent");
                                                serialDevice.ConnectionRetryEvent.Set();
                                            }
                                        }
                                    }
                                }
                                break;

                            // Completes the asynchronous write. Any failure schedules a reconnect.
                            // Clearing OutBufferResult lets case 5 start the next write.
                            case 2:	// write to port partially or completely
                                {
                                    if (serialDevice.DebugTracer != null)
                                    {
                                        serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                            " PortProcessingThread WriteIO completed");
                                    }

                                    if (OutBufferResult != null)
                                    {
                                        try
                                        {
                                            serialDevice.IOPort.BaseStream.EndWrite(OutBufferResult);
                                        }
                                        catch (System.IO.IOException ex)
                                        {
                                            serialDevice.ConnectionRetryEvent.Set();
                                            if (serialDevice.DebugTracer != null)
                                            {
                                                serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, "Write IO failure, reconnecting. " + ex.Message);
                                            }
                                        }
                                        catch
                                        {
                                            serialDevice.ConnectionRetryEvent.Set();
                                            if (serialDevice.DebugTracer != null)
                                            {
                                                serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, "Write IO failure, reconnecting. (catch all)");
                                            }
                                        }
                                        OutBufferResult = null;
                                    }
                                }
                                break;

                            // Ends the read to get its byte count and queues the bytes, tagged
                            // with the current pending command, for the data thread. It then
                            // starts the next read right away, so the port is always being read.
                            // After a failed EndRead, no new read is started here; the reconnect
                            // starts one.
                            case 3:	// read from port completely
                                {
                                    serialDevice.m_ReadCount++;

                                    if (serialDevice.DebugTracer != null)
                                    {
                                        serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                            " PortProcessingThread ReadIO completed");
                                    }

                                    if (InBufferResult != null)
                                    {
                                        if (InBufferResult.IsCompleted)
                                        {
                                            int nRecv = 0;
                                            bool ok = true;
                                            try
                                            {
                                                nRecv = serialDevice.IOPort.BaseStream.EndRead(InBufferResult);
                                            }
                                            catch (Exception ex)
                                            {
                                                ok = false;
                                                serialDevice.ConnectionRetryEvent.Set();
                                                if (serialDevice.DebugTracer != null)
                                                {
                                                    serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, "Read IO failure, reconnecting. " + ex.Message);
                                                }

                                                // canceled
                                                InBufferResult = null;
                                            }

                                            if (ok)
                                            {
                                                if (nRecv > 0 && serialDevice.DebugTracer != null)
                                                {
                                                    int numCommands = serialDevice.m_commandQueue.Count;
                                                    string strMsg = String.Format("Recv[{0},{1:00000},#Cmd={2}]",
                                                        serialDevice.ConnectionParam.PortName, nRecv, numCommands);

                                                    serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugDataMask,
                                                        strMsg,
                                                        InBuffer, nRecv);
                                                }

                                                // The chunk carries CommandPending, which is null
                                                // when no reply is awaited. The data thread then
                                                // treats its complete packets as unsolicited. A
                                                // zero-byte read is queued too.
                                                serialDevice.m_replyQueue.PushToEnd(new CPacket(CommandPending, ref InBuffer, nRecv));

                                                InBufferResult = serialDevice.IOPort.BaseStream.BeginRead(
                                                    InBuffer, 0,
                                                    InBuffer.Length,
                                                    serialDevice.SignalIOCompletionCallback,
                                                    IOCompletedEvent);
                                            }
                                        }
                                    }
                                }
                                break;

                            // The data thread has signalled that the pending command completed, so
                            // the thread returns to IdleHandles and may send again.
                            case 4:	// pending command done
                                {
                                    if (CommandPending != null)
                                    {
                                        if (serialDevice.DebugTracer != null)
                                        {
                                            serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                                string.Format(" PortProcessingThread Pending {0} done", CommandPending.ToString()));
                                        }
                                        CommandPending = null;
                                    }
                                }
                                break;

                            // Sends the next command only if no write is in flight, the stream
                            // exists and the port is connected. It pops one command and resets the
                            // replied event. The write's completion wakes case 2 through
                            // MoreToWriteEvent. A command that expects no reply is cleared at
                            // once, so no reply timeout is awaited.
                            case 5:	// ready to send commands
                                {
                                    if (serialDevice.DebugTracer != null)
                                    {
                                        serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                            " PortProcessingThread Write Ready");
                                    }

                                    if (OutBufferResult == null &&
                                        serialDevice.IOPort.BaseStream != null &&
                                        serialDevice.IsConnected)
                                    {
                                        // previous command has been completed
                                        if (CommandPending == null || CommandPending.IsCompleted)
                                        {
                                            if (serialDevice.DebugTracer != null)
                                            {
                                                serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                                    " PortProcessingThread Sending next ...");
                                            }

                                            // set new pending command
                                            CommandPending = serialDevice.m_commandQueue.PopFromTop();
                                            if (CommandPending != null && CommandPending.CommandLength > 0)
                                            {
                                                serialDevice.CommandRepliedEvent.Reset();

                                                OutBufferResult = serialDevice.IOPort.BaseStream.BeginWrite(
                                                    CommandPending.CommandBytes, 0,
                                                    CommandPending.CommandLength,
                                                    serialDevice.SignalIOCompletionCallback,
                                                    MoreToWriteEvent);

                                                if (serialDevice.DebugTracer != null)
                                                {
                                                    string strMsg = String.Format("Send[{0},{1:00000},TO={2}]",
                                                        serialDevice.ConnectionParam.PortName,
                                                        CommandPending.CommandLength, CommandPending.ReadTimeout);

                                                    serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugDataMask,
                                                        strMsg,
                                                        CommandPending.CommandBytes, CommandPending.CommandLength);
                                                }

                                                // set to null to avoid processing timeout
                                                if (!CommandPending.HasReply)
                                                {
                                                    CommandPending = null;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // IOPort.BaseStream may not be ready yet
                                        // such that when this event comes up, must wait for a while
                                        // and retry when we come around
                                        serialDevice.m_EventTermination.WaitOne(
                                            1000 /* wait for 1 second before retry */,
                                            false);
                                    }
                                }
                                break;

                            // The pending command's ReadTimeout passed. An incomplete asynchronous
                            // command is completed with an empty reply and reported. Synchronous
                            // callers are left to their own WaitForCompletion. If
                            // DisconnectOnTimeout is set, a reconnect is requested, which also
                            // clears the pending command. Otherwise the command and any partial
                            // reply bytes are dropped.
                            case WaitHandle.WaitTimeout: // Timeout for pending reply
                                {
                                    if (CommandPending != null)
                                    {
                                        if (serialDevice.DebugTracer != null)
                                        {
                                            serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName +
                                                string.Format(" PortProcessingThread Timeout {0}", CommandPending.ToString()));
                                        }
                                        if (!CommandPending.IsSynchronous && !CommandPending.IsCompleted)
                                        {
                                            CommandPending.IsCompleted = true;
                                            CommandPending.ReplyString = "";
                                            if (serialDevice.OnCommunicationTimeOut != null)
                                            {
                                                serialDevice.OnCommunicationTimeOut(CommandPending);
                                            }
                                        }

                                        if (CommandPending.DisconnectOnTimeout)
                                        {
                                            serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask,
                                             "SerialPortDevice::PortProcessing Case5:WaitTimeout about to send ConnectionRetryEvent");
                                            serialDevice.ConnectionRetryEvent.Set();
                                        }
                                        else
                                        {
                                            CommandPending = null;
                                            serialDevice.m_IncompletePacket.Clear();
                                        }
                                    }

                                    // Forgets any in-flight write handle, so case 5 may begin a
                                    // new write.
                                    OutBufferResult = null;
                                }
                                break;

                        }

                        // Yields the processor before the next wait.
                        Thread.Sleep(0);
                    }
                    catch (Exception ex)
                    {
                        // Any unexpected exception is traced with its handle index, followed by a
                        // short pause and a reconnect request. The loop recovers by reopening the
                        // port rather than exiting.
                        serialDevice.m_DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, string.Format(
                            "{0} in device {1}.{2} on handle {4}: {3}",
                            ex.GetType().ToString(), serialDevice.DeviceName, serialDevice.ConnectionParam.PortName, ex.Message,
                            handle));

                        Thread.Sleep(75);

                        serialDevice.ConnectionRetryEvent.Set();
                    }

                }
            }

            if (serialDevice.DebugTracer != null)
            {
                serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, serialDevice.ConnectionParam.PortName + " PortProcessingThread terminated.");
            }
        }

        /// <summary>
        /// The base version always yields null. Subclasses may override it.
        /// </summary>
        public virtual void ReadParsedDataBuffer<T>(out string data)
        {
            data = null;
        }

        /// <summary>
        /// Shared completion callback for reads and writes. The event in AsyncState decides which
        /// case wakes: IOCompletedEvent for reads, MoreToWriteEvent for writes. EndRead and
        /// EndWrite are always called afterwards on the port thread.
        /// </summary>
        private void SignalIOCompletionCallback(IAsyncResult ar)
        {
            AutoResetEvent waitEvent = (AutoResetEvent)ar.AsyncState;
            if (waitEvent != null)
            {
                waitEvent.Set();
            }
        }

        // waits event indicating receiving packets from other side, 
        // scan bytes in the packet until match patterns are found
        private static void DataProcessingThread(object obj)
        {
            SerialPortDevice serialDevice = (SerialPortDevice)obj;
            if (serialDevice != null)
            {
                // Termination is at index 0, so it wins when both events are signalled.
                WaitHandle[] EventCookers =
				{
					serialDevice.m_EventTermination, 
					serialDevice.m_replyQueue.QueueNotEmptyEvent
				};

                string strPort = serialDevice.ConnectionParam.PortName + " ";

                if (serialDevice.DebugTracer != null)
                {
                    serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, strPort + "DataProcessingThread Started.");
                }

                int idleCount = 0;

                bool bRunning = true;
                while (bRunning)
                {
                    // Waits IdleTimeout milliseconds; with -1 the wait is infinite and the
                    // WaitTimeout case is never reached.
                    int handle = WaitHandle.WaitAny(EventCookers, serialDevice.IdleTimeout, false);

                    switch (handle)
                    {
                        case 0: //termination
                            {
                                if (serialDevice.DebugTracer != null)
                                {
                                    serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, strPort +
                                        "DataProcessingThread terminating...");
                                }
                                bRunning = false;
                            }
                            break;
                        // Processes one chunk per wake. After parsing, if the chunk's command is
                        // now complete, it signals CommandRepliedEvent so the port thread can
                        // clear its pending slot.
                        case 1: // data event
                            {
                                serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, strPort +
                                    string.Format("DataProcessingThread Processing packet, count={0} (current one included)",
                                    serialDevice.m_replyQueue.Count));
                                CPacket packet = (CPacket)(serialDevice.m_replyQueue.PopFromTop());
                                if (packet != null)
                                {
                                    // parse data packet, raise callback if criteria is matched.
                                    serialDevice.OnProcessPortData(packet);

                                    if (packet.Command != null && packet.Command.IsCompleted)
                                    {
                                        serialDevice.CommandRepliedEvent.Set();
                                    }
                                }
                                packet = null;
                            }
                            break;
                        // Idle period. A connected device that is not yet Ready gets OnConnect
                        // again, with DeviceName rather than the port name. Otherwise subscribers
                        // get OnIdleTimeout with a count that starts at 0 and rises by one per
                        // call.
                        case WaitHandle.WaitTimeout:
                            {
                                if (serialDevice.IsConnected && !serialDevice.Ready)
                                {
                                    serialDevice.OnConnect(serialDevice.DeviceName);
                                }
                                else if (serialDevice.OnIdleTimeout != null && serialDevice.IsConnected)
                                {
                                    serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, strPort +
                                        string.Format("DataProcessingThread IdleTimeOut({0})...", idleCount));
                                    serialDevice.OnIdleTimeout(idleCount++);
                                }
                            }
                            break;
                    }

                    Thread.Sleep(0);
                }

                if (serialDevice.DebugTracer != null)
                {
                    serialDevice.DebugTracer.TraceMessage(serialDevice.m_DebugFuncMask, strPort + "DataProcessingThread Terminated.");
                }

            }
        }

        /// <summary>
        /// Ensures the text ends with a carriage return, so "ID" is sent as "ID\r". It then
        /// converts the text to bytes and submits it as a synchronous or asynchronous command.
        /// </summary>
        public virtual CCommand SubmitCommand(string strCmd, bool bWantReply, bool bSynchronous)
        {
            if (!strCmd.EndsWith("\r"))
            {
                strCmd += "\r";
            }

            byte[] data = CCommand.FromStringToByteArray(strCmd);
            return SubmitCommand(new CCommand(ref data, bSynchronous));
        }

        /// <summary>
        /// In simulation, the command's ReplyString is fed to the reply queue as if received. When
        /// connected, the command is queued for the port thread. Otherwise it is not sent. A
        /// synchronous command then blocks in WaitForCompletion and is returned whether or not it
        /// completed in time. Asynchronous and null commands return null.
        /// </summary>
        public CCommand SubmitCommand(CCommand cmd)
        {
            DebugTracer.TraceMessage(m_DebugFuncMask, "SerialPortDevice.SubmitCommand " + cmd);

            if (cmd != null)
            {
                if (Simulation)
                {
                    int nNumBytes = cmd.ReplyString.Length;
                    byte[] bytes = Encoding.ASCII.GetBytes(cmd.ReplyString);
                    m_replyQueue.PushToEnd(new CPacket(cmd, ref bytes, nNumBytes));
                }
                else if (IsConnected)
                {
                    AddToCommandQueue(cmd);
                    DebugTracer.TraceMessage(m_DebugFuncMask, "SerialPortDevice.SubmitCommand added " + cmd.ToString() + " to port queue");
                }
                else
                {
                    DebugTracer.TraceMessage(m_DebugFuncMask, "SerialPortDevice.SubmitCommand: ERROR - IN port not connected yet");
                    if (cmd.IsSynchronous)
                    {
                        // A synchronous command that could not be sent gets a one-space
                        // ReplyString instead of a parsed reply.
                        cmd.ReplyString = " ";
                    }
                }

                if (cmd.IsSynchronous)
                {
                    DebugTracer.TraceMessage(m_DebugFuncMask, "SerialPortDevice.SubmitCommand(Synchronous): Waiting Begin " + cmd.ToString());
                    if (cmd.WaitForCompletion())
                    {
                        DebugTracer.TraceMessage(m_DebugFuncMask, "SerialPortDevice.SubmitCommand(Synchronous): Waiting End " + cmd.ToString());
                    }
                    else
                    {
                        DebugTracer.TraceMessage(m_DebugFuncMask, "SerialPortDevice.SubmitCommand(Synchronous): Waiting End due to timeout " + cmd.ToString());
                    }
                    return cmd;
                }
            }

            return null;
        }

        #endregion

        #region Event Processing
        /// <summary>
        /// Appends the chunk to the leftover bytes and extracts every complete packet. The end
        /// index from FindEndOfPacket is inclusive. For example, with 5 buffered bytes and an end
        /// at index 2, the first 3 bytes form a packet and are removed. The search then repeats on
        /// the 2 remaining bytes, and if no end is found they wait for the next chunk. If at least
        /// one packet was found, the chunk's command is marked completed.
        /// </summary>
        private void OnProcessPortData(CPacket pkt)
        {
            if (pkt != null)
            {
                m_IncompletePacket.AddRange(pkt.CommandBytes);     // might have multiple reply events

                // look for end of packet indicator...
                int nPattern = FindEndOfPacket(m_IncompletePacket.ToArray(), 0);
                int packetCount = 0;

                while (nPattern >= 0)
                {
                    // found complete packet, remove from buffer
                    byte[] replyPackets = new byte[nPattern + 1];

                    m_IncompletePacket.CopyTo(0, replyPackets, 0, nPattern + 1);

                    if (pkt.Command != null && !pkt.Command.IsCompleted)
                    {
                        // Every packet in the chunk goes here while the command is still
                        // incomplete. After the command is completed, later packets go to
                        // ProcessUnsolicitedPacket.
                        ProcessPacket(pkt.Command, replyPackets);
                    }
                    else
                    {
                        ProcessUnsolicitedPacket(replyPackets);
                    }

                    packetCount++;

                    if (m_IncompletePacket.Count > 0)
                    {
                        m_IncompletePacket.RemoveRange(0, nPattern + 1);
                    }

                    if (m_IncompletePacket.Count > 0)
                    {
                        nPattern = FindEndOfPacket(m_IncompletePacket.ToArray(), 0);
                    }
                    else
                    {
                        nPattern = -1;
                    }
                }

                // Marking the command completed lets the data thread signal CommandRepliedEvent
                // right after this returns.
                if (packetCount > 0 && pkt.Command != null)
                {
                    pkt.Command.IsCompleted = true;
                }
            }
        }
        /// <summary>
        /// Subclasses return the index of the last byte of the first complete packet at or after
        /// nStartOfPacket, or a negative value if none is complete. Here it is always called with
        /// start 0.
        /// </summary>
        protected abstract int FindEndOfPacket(byte[] bytes, int nStartOfPacket);
        /// <summary>
        /// Zero means no error. Any other value makes ProcessPacket raise OnCommandReplyError.
        /// </summary>
        protected virtual int ParseForErrorCode(byte[] bytes) { return 0; }

        #region Buffer Changed
        public event EventHandler OnBufferChanged;
        /// <summary>
        /// If m_Data, trimmed and split on carriage returns, has more than 20 parts, one reply is
        /// dropped from the front. It dequeues up to the next carriage return and leaves that
        /// carriage return at the head. It then raises OnBufferChanged with null sender and
        /// arguments. For example, "AB\rC\r" becomes "\rC\r".
        /// </summary>
        public void CheckBufferOverFlow()
        {
            lock (m_Data)
            {
                string result = Encoding.ASCII.GetString(m_Data.ToArray());
                string[] sReply = result.Trim().Split('\r');
                if (sReply.Length > 20)
                {
                    if (m_Data.Peek() != '\r')
                    {
                        m_Data.Dequeue();
                    }

                    do
                    {
                        m_Data.Dequeue();
                    }
                    while (m_Data.Peek() != '\r');

                    if (OnBufferChanged != null)
                    {
                        OnBufferChanged(null, null);
                    }
                }
            }
        

        }
        #endregion
        /// <summary>
        /// Receives complete packets that arrived with no incomplete command. The base version
        /// ignores them.
        /// </summary>
        protected virtual void ProcessUnsolicitedPacket(byte[] bytes)
        {
        }

        /// <summary>
        /// Lets the command parse its own reply bytes, then checks the packet for a device error
        /// code and reports a nonzero one through OnCommandReplyError.
        /// </summary>
        protected virtual void ProcessPacket(CCommand cmd, byte[] bytes)
        {
            DebugTracer.TraceMessage(m_DebugFuncMask, string.Format("SerialPortDevice.ProcessPacket: size={0} ", bytes.GetLength(0)));

            if (cmd != null)
            {
                cmd.ParseReply(this, bytes);
                if (cmd.ReplyString != null && cmd.ReplyString.Length == 0 )
                {
                    cmd.ReplyString = "";
                }

                if (cmd.IsSynchronous)
                {
                    DebugTracer.TraceMessage(m_DebugFuncMask, "SerialPortDevice.ProcessPacket: Synchronous command completed " + cmd.ToString());
                }

                if (bytes.GetLength(0) > 0)
                {
                    int nErrorCode = ParseForErrorCode(bytes);
                    DebugTracer.TraceMessage(m_DebugFuncMask, string.Format("SerialPortDevice.ProcessPacket: Error code = {0} ", nErrorCode) + cmd.ToString());
                    if (nErrorCode != 0 && OnCommandReplyError != null)
                    {
                        OnCommandReplyError(nErrorCode, "");
                    }

                }
            }
        }
        #endregion
        /// <summary>
        /// Network, server and device error events; Initialized subscribes this class's tracing
        /// handlers to the first, second and fifth.
        /// </summary>
        public event OnNetworkErrorDelegate OnNetworkError;
        public event OnServerErrorDelegate OnServerError;
        public event OnOverflowErrorDelegate OnOverflowError;
        public event OnDeviceEventDelegate OnDeviceEvent;
        public event OnDeviceErrorDelegate OnDeviceError;
    }

    /// <summary>
    /// Event severity levels, from FatalError at 0 to StateChange at 3.
    /// </summary>
    public enum EVEventSeverity
    {
        FatalError = 0,
        Error = 1,
        Warning = 2,
        StateChange = 3
    };
}
