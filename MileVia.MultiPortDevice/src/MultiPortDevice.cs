using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.IO;

using MileVia.UtilDebugTracer;
using CaliperPortRouterLib;

namespace MileVia.MultiPortDevice
{
    public abstract class MultiPortDevice : CDebugTracerDevice, IDisposable
    {
        // Async Call
        private delegate void AsyncFuncDelegate();

        // Port Router
        private static Mutex m_mxOKToGC = new Mutex();
        private static CaliperUSBRouter m_Router = null;
        private static Int32 m_nRouterInstance = 0;
        private static object m_crRouter = new object();

        private bool m_bDisposed;

        protected readonly DebugTracerMask m_DebugDeviceFuncMask;
        protected readonly DebugTracerMask m_DebugDeviceParseFuncMask;

        public delegate void OnNetworkErrorDelegate(Int32 nNetworkError);
        public delegate void OnCommandReplyErrorDelegate(Int32 nErrorCode, String strReply);
        public delegate void OnServerErrorDelegate(Int32 nErrorCode, String strMessage);
        public delegate void OnOverflowErrorDelegate(Int32 nDataType);
        public delegate void OnDeviceEventDelegate(Double dTime, Int32 nEvent, String strMessage, String strDetail);
        public delegate void OnDeviceErrorDelegate(Double dTime, Int32 nEvent, String strMessage, String strDetail);
        public delegate void ManualGarbageCollect();
        public delegate void CartridgeStatusChangedDelegate(Int32 nOpened);
        public delegate void TimeEventDelegate(Double dTime);

        public event OnNetworkErrorDelegate OnNetworkError;
        public event OnCommandReplyErrorDelegate OnCommandReplyError;
        public event OnServerErrorDelegate OnServerError;
        public event OnOverflowErrorDelegate OnOverflowError;
        public event OnDeviceEventDelegate OnDeviceEvent;
        public event OnDeviceErrorDelegate OnDeviceError;
        public event CartridgeStatusChangedDelegate OnCartridgeStatusChanged;
        public event TimeEventDelegate OnSystemHomeCompleted;

        protected enum PortType
        {
            Port_IN = 0,
            Port_EV = 1,
            Port_RD = 2,
            MaxPort = 3
        }
        private int m_nPrivateInstance;
        protected Int32 m_nMaxNumPort;

        protected CDevicePipePort[] m_Ports;
        protected CPacket m_UnFinishedPacket;

        // For Reply buffer
        protected StringBuilder m_INBuffer = new StringBuilder();
        // For Event buffer
        protected StringBuilder m_EVBuffer = new StringBuilder();
        // Encoding
        private readonly Encoding ascii = Encoding.ASCII;

        // Thread for periodic status querry
        private Thread m_StatusThread;
        private ManualResetEvent m_eventTermination = new ManualResetEvent(false);

        // EndO fCommand
        private readonly byte[] m_byteEndOfLine = { 13 };

        // Device lock
        private object m_crDeviceLock = new object();
        private int m_nDeviceLock;
        private Random m_rndLock = new Random();

        // Port Status to determin the Ready status. m_vAllPorts store the information of the total
        // number of ports.
        protected UInt16 m_PortStatus;
        private UInt16 m_AllPorts = UInt16.MaxValue;

        // Data Buffer for parsed data
        protected CCircularBuffer<CParsedDataPacket, MultiPortDevice>[] m_pDataBuffer;

        private Int32 m_nStatusTimeout = 2000;

        private CartridgeState m_CartridgeState;

        #region Construction and Destruction

        protected MultiPortDevice()
            : base()
        {
            // The function mask traces command and event flow, and the parse mask traces RD
            // decoding, so each can be switched on independently.
            m_DebugDeviceFuncMask = new DebugTracerMask(7);
            m_DebugDeviceParseFuncMask = new DebugTracerMask(8);

            UpdateDebugOptions(false);      // Load Debug Options
            DebugTracer.Begin();            // set max number of lines etc.
        }

        protected void Connect(Int32 nUniqueDeviceType, String[] aPortPortNames, Int32 nCircularBufferCount)
        {
            // Setup port, data and private connection
            m_nMaxNumPort = Math.Min(aPortPortNames.GetLength(0), (int)PortType.MaxPort);
            // In simulation no router reference is taken; the ports connect to the simulator's
            // pipes directly.
            m_PortStatus = 0;
            m_AllPorts = 0;
            // This gives one bit per port. For example, three ports give 0x07, which is
            // the value PortsReady compares against.
            for (UInt32 n = 0; n < m_nMaxNumPort; n++)
                m_AllPorts = (UInt16)(m_AllPorts | Convert.ToUInt16(0x01 << (int)n));
            if (true != Simulation)
            {
                // The router is a process-wide singleton shared by all devices. m_nRouterInstance
                // counts users, and a nonzero m_nPrivateInstance marks that this instance holds
                // one of those references, which Dispose gives back.
                lock (m_crRouter)
                {
                    if (null == m_Router)
                    {
                        m_Router = new CaliperUSBRouter();
                    }
                    m_nPrivateInstance = Interlocked.Increment(ref m_nRouterInstance);

                    // Register only IN, EV and RD ports
                    if (null != m_Router)
                    {
                        for (UInt32 i = 0; i < m_nMaxNumPort; i++)
                        {
                            switch (i)
                            {
                                case (int)PortType.Port_IN: // IN Port
                                    // Router port numbers are 1-based: array index 0 is registered
                                    // as port 1.
                                    m_Router.Register(nUniqueDeviceType, i + 1, 40 * 1024, 40 * 1024, aPortPortNames[i]);
                                    break;

                                case (int)PortType.Port_EV: // EV Port
                                    m_Router.Register(nUniqueDeviceType, i + 1, 4 * 1024, 0, aPortPortNames[i]);
                                    break;

                                case (int)PortType.Port_RD: // RD Port
                                    m_Router.Register(nUniqueDeviceType, i + 1, 40 * 1024, 0, aPortPortNames[i]);
                                    break;
                            }
                        }
                    }
                }
            }

            // Setup Data Buffer
            if (0 < nCircularBufferCount)
            {
                // The data buffers are created before the ports connect, because RD data can
                // arrive as soon as a port is connected.
                m_pDataBuffer = new CCircularBuffer<CParsedDataPacket, MultiPortDevice>[nCircularBufferCount];
                if (null != m_pDataBuffer)
                {
                    for (Int32 n = 0; n < nCircularBufferCount; n++)
                    {
                        m_pDataBuffer[n] = new CCircularBuffer<CParsedDataPacket, MultiPortDevice>();
                    }
                }
            }

            // Setup port
            m_Ports = new CDevicePipePort[m_nMaxNumPort];
            for (Int32 n = 0; n < m_nMaxNumPort; n++)
            {
                InstantiateDevicePort(n, aPortPortNames[n]);
            }

            // Start the query status thread
            m_StatusThread = new Thread(StatusThread);
            m_StatusThread.Start(this);
        }

        #endregion

        #region Destruction
        /// <summary>
        /// Call this Dispose first.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);			//Dispose of managed & unmanaged resources.
            GC.SuppressFinalize(this);	//Remove the object from the final queue since cleanup has already taken place.
        }

        /// <summary>
        /// This method is overloaded so that we can call it and not have it dispose
        /// managed resources when called from our finalizer.
        /// </summary>
        /// <param name="bExplicit"></param>
        private void Dispose(bool bExplicit)
        {
            if (!m_bDisposed)
            {
                if (null != m_eventTermination)
                {
                    // The termination event is set first, so the status thread leaves its wait at
                    // once rather than after a full StatusTimeout. The join is bounded at 2 s.
                    m_eventTermination.Set();

                    if (null != m_StatusThread)
                    {
                        m_StatusThread.Join(2000);
                        m_StatusThread = null;
                    }
                }

                if(null != m_Ports)
                {
                    for (Int32 n = 0; n < m_nMaxNumPort; n++)
                    {
                        // Handlers are removed before Disconnect, so no connect-lost or data
                        // callback reaches this object while it is being torn down. Port 0 also
                        // drops its timeout handlers.
                        m_Ports[n].OnConnect -= new CDevicePipePort.ConnectionCallback(OnConnect);
                        m_Ports[n].OnConnectLost -= new CDevicePipePort.DisconnectCallback(OnConnectLost);
                        m_Ports[n].OnProcessPortData -= this.OnProcessPortData;

                        if (0 == n)
                        {
                            m_Ports[n].OnIdleTimeout -= new CDevicePipePort.IdleTimeoutCallback(OnPortIdleTimeout);
                            m_Ports[n].OnCommunicationTimeOut -= new CDevicePipePort.CommunicationTimeoutCallback(OnCommunicationTimeOut);
                            m_Ports[n].OnCommunicationRetry -= new CDevicePipePort.CommunicationTimeoutCallback(MultiPortDevice_OnCommunicationRetry);
                        }

                        if (null != m_Ports[n])
                        {
                            m_Ports[n].Disconnect();
                            m_Ports[n].Dispose();
                            m_Ports[n] = null;
                        }
                    }
                    m_Ports = null;
                }

                if ((null != m_StatusThread) && m_StatusThread.IsAlive)
                {
                    m_StatusThread.Join(1 * 1000);
                    m_StatusThread = null;
                }

                if (0 != m_nPrivateInstance)
                {
                    m_nPrivateInstance = 0;
                    lock (m_crRouter)
                    {
                        // Only the last device holding a reference releases the shared COM router.
                        // A later Connect creates a new one.
                        if ((null != m_Router) && (Interlocked.Decrement(ref m_nRouterInstance) <= 0))
                        {
                            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice Releasing USB router singleton ...");
                            if (Marshal.IsComObject(m_Router))
                                Marshal.ReleaseComObject(m_Router);
                            m_Router = null;
                            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice Released USB router singleton!");
                        }
                    }
                }

                m_eventTermination = null;

                base.Dispose();
            }
            // This is set even when nothing was done, so a second Dispose call does nothing.
            m_bDisposed = true;
        }
        #endregion

        #region Port Control Functions

        private Boolean InstantiateDevicePort(Int32 nPortIndex, String strPortPipeName)
        {
            Boolean bRet = false;

            if ((nPortIndex < m_nMaxNumPort) && (null != m_Ports))
            {
                m_Ports[nPortIndex] = new CDevicePipePort(this, nPortIndex, strPortPipeName);
                if (null != m_Ports[nPortIndex])
                {
                    m_Ports[nPortIndex].OnConnect += new CDevicePipePort.ConnectionCallback(OnConnect);
                    m_Ports[nPortIndex].OnConnectLost += new CDevicePipePort.DisconnectCallback(OnConnectLost);
                    m_Ports[nPortIndex].OnProcessPortData += new CDevicePipePort.ProcessDataCallback(this.OnProcessPortData);

                    // Only port 0, the IN port, gets timeouts, retries and a 10 s idle timer.
                    // Commands are queued only on that port.
                    if (0 == nPortIndex) // Only set for data port
                    {
                        m_Ports[nPortIndex].OnIdleTimeout += new CDevicePipePort.IdleTimeoutCallback(OnPortIdleTimeout);
                        m_Ports[nPortIndex].OnCommunicationTimeOut += new CDevicePipePort.CommunicationTimeoutCallback(OnCommunicationTimeOut);
                        m_Ports[nPortIndex].OnCommunicationRetry += new CDevicePipePort.CommunicationTimeoutCallback(MultiPortDevice_OnCommunicationRetry);
                        m_Ports[nPortIndex].IdleTimeout = 10 * 1000;
                    }

                    m_Ports[nPortIndex].Connect();
                }
                bRet = true;
            }

            return bRet;
        }

        public static UInt32 ParseForErrorCode(String strReply)
        {
            UInt32 nErrorCode = 0;

            // Only the first 7 characters are searched, and the reply must be at least 8 long. The
            // first run of four digits is the code. For example, "E0123 busy" gives "E0123 b",
            // which gives 123. A return of 0 means no code was found and is treated as success.
            if (7 < strReply.Length)
            {
                strReply = strReply.Substring(0, 7);

                // Parse four letters
                Regex rx = new Regex(@"\d\d\d\d");
                MatchCollection matches = rx.Matches(strReply);
                if ((null != matches) && (0 < matches.Count))
                {
                    // Regex \d also matches non-ASCII digits, which UInt32.Parse rejects. In that
                    // case the code stays 0.
                    try
                    {
                        nErrorCode = UInt32.Parse(matches[0].ToString());
                    }
                    catch (System.FormatException)
                    {
                    }
                }
            }

            return nErrorCode;
        }

        /// <summary>
        /// IsCompleted is set before ParseReply runs, and ReplyString only after it. An error code
        /// is checked only for a non-empty reply, and the event fires only for a nonzero code.
        /// </summary>
        protected virtual void ProcessINPacket(CCommand cmd, string strResponse)
        {
            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.ProcessINPacket: {0} ", strResponse));

            if (null != cmd)
            {
                cmd.IsCompleted = true;
                cmd.ParseReply(this, strResponse);

                // At this point, original command is no longer useful. Store the reply in cmd structure.
                cmd.ReplyString = strResponse;

                if (true == cmd.IsSynchronous)
                {
                    m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice.ProcessINPacket: Synchronous command completed " + cmd.ToString());
                }

                if (0 < strResponse.Length)
                {
                    UInt32 nErrorCode = ParseForErrorCode(strResponse);

                    m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.ProcessINPacket: Error code = {0} ", nErrorCode) + cmd.ToString());

                    if ((0 != nErrorCode) && (null != OnCommandReplyError))
                    {
                        OnCommandReplyError(Convert.ToInt32(nErrorCode), strResponse);
                    }
                }
            }
        }

        private void ParseEVPacket(String strEvent)
        {
            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.ParseEVPacket: Error code = {0} ", strEvent));

            // The expected line is "time,deviceID,event,level,caption,detail", with a comma or
            // space after each of the first four fields. The caption cannot contain a comma, and
            // the detail is the rest of the line. For example, "12500,1,42,2,Homed,ok" gives 12.5
            // s.
            Regex rx = new Regex(  @"\s*(?<time>[\d]+)[, ]\s*(?<deviceID>[-\d]+)[, ]\s*(?<eventCode>[\d]+)[, ]\s*(?<eventLevel>[\d]+)[, ]\s*(?<caption>[^,]*)[,]\s*(?<detail>.*)");
            MatchCollection matches = rx.Matches(strEvent);
            
            // Groups include group 0, the whole match, which is why the fields are read from index
            // 1.
            if ((0 < matches.Count) && (matches[0].Groups.Count >= 6))
            {
                GroupCollection tokens = matches[0].Groups;

                try
                {
                    int    m = 1;
                    Int64  Time        = Int64.Parse(tokens[m++].Value);
                    Double dbTime      = ConvertMilliSecondsToSeconds(Time);
                    int    nDeviceID   = Int32.Parse(tokens[m++].Value);
                    EVEventType eType  =  (EVEventType)Int32.Parse(tokens[m++].Value);
                    EVEventSeverity eSeverity = (EVEventSeverity)Int32.Parse(tokens[m++].Value);
                    String strEventCaption = tokens[m++].Value;
                    String strEventDetail = "";
                    if (tokens.Count > m ) strEventDetail = tokens[m++].Value;
                    ProcessEVPacket(nDeviceID, dbTime, eSeverity, eType, strEventCaption, strEventDetail);
                }
                catch (Exception err) 
                {
                    m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.ParseEVPacket: {0} ", err.Message));
                }
            }
            else
            {
                m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice.ParseEVPacket: Failed, Invalid format " );
            }
        }

        protected virtual void ProcessEVPacket(Int32 nDeviceID, Double dTime, EVEventSeverity Severity, EVEventType ErrorType, String strEventCaption, String strEventDetail)
        {
            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.ProcessEVPacket: Error code = {0} ", strEventCaption));

            // Severity 0 is reported the same way as Error.
            if ( EVEventSeverity.Error == Severity || (EVEventSeverity)0 == Severity )
            {
            	ReportDeviceError(nDeviceID, dTime, ErrorType, strEventCaption, strEventDetail);
            }
            else /*Information*/
            {
            	if ( EVEventType.Cartridge_Removed == ErrorType)
	            {
	    			// These go through the CartridgeDetected setter, so a notification is raised
	    			// only when the state actually changes.
	    			CartridgeDetected = false;
	            }
		        else if ( EVEventType.Cartridge_Inserted == ErrorType)
		        {
		        	CartridgeDetected = true;
		        }
		        else if( EVEventType.System_Home_All_Completed == ErrorType)
		        {
	        		if( OnSystemHomeCompleted != null)
	        			OnSystemHomeCompleted( dTime );
		        }
		        else if( EVEventType.AutoFocus_Home_Complete == ErrorType)
		        {
		        	// ignore, do not need to report
		        }
		        else
		        {
		        	// report all other events
		        	ReportDeviceEvent(nDeviceID, dTime, ErrorType, strEventCaption, strEventDetail);
		        }
            }
        }

        /// <summary>
    /// Get:Returns true if we believe that a cartridge is present.  May be different from
    ///     the actual state if there have been no cartridge open/close events recorded since
    ///     the app connected to the instrument.
    /// Set:The protected member should be set by Connect and EVPacket handler.  This
    ///     setter will fire an event if the value really changed.
    /// </summary>
        public bool CartridgeDetected
        {
            get
            {
                return m_CartridgeState == CartridgeState.Inserted;
            }
            internal set
            {
                // From Unknown, either value counts as a change, so the first insert or remove
                // event after connecting always notifies. Handlers run before m_CartridgeState is
                // updated, so reading CartridgeDetected inside them returns the old value. The
                // argument is "opened", the inverse of the detected state.
                if ((value && (m_CartridgeState != CartridgeState.Inserted)) || (!value && (m_CartridgeState != CartridgeState.Removed)))
                {
                    ReportCartridgeChangeEvent(!value);
                }
                m_CartridgeState = value ? CartridgeState.Inserted : CartridgeState.Removed;
            }
        }

        protected void ReportCartridgeChangeEvent(bool bOpen)
        {
            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.ReportCartridgeChangeEvent: open = {0} ", bOpen));

            if (null != OnCartridgeStatusChanged)
                OnCartridgeStatusChanged(bOpen ? 1 : 0);
        }

        protected virtual void ReportDeviceError(Int32 nDeviceID, Double dTime, EVEventType ErrorType, String strMessage, String strDetail)
        {
            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.ReportDeviceError: message = {0} ", strMessage));

             if (null != OnDeviceError)
                OnDeviceError(dTime, (int)ErrorType, strMessage, strDetail);
        }

        protected virtual void ReportDeviceEvent(Int32 nDeviceID, Double dTime, EVEventType ErrorType, String strMessage, String strDetail)
        {
            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.ReportDeviceEvent: message = {0} ", strMessage));

             if (null != OnDeviceEvent)
                OnDeviceEvent(dTime, (int)ErrorType, strMessage, strDetail);
        }
        

        #endregion

        #region Utility

        /// <summary>
        /// This counts set bits across all 32 bits. For example, 0x0005 gives 2, which is the
        /// number of floats that follow an RD header.
        /// </summary>
        protected static UInt32 CountBits(UInt32 nBitField)
        {
            UInt32 nBitCount = 0;

            BitArray bits = new BitArray(BitConverter.GetBytes(nBitField));
            for(Int32 i = 0; i < bits.Length ; i++) 
            { 
                if (bits[i])
                {
                     nBitCount++;
                }
            } 

            return nBitCount;
        }

        protected static Double ConvertMicroSecondsToSeconds(Int64 nTimeStamp)
        {
            Double dRet;

            dRet = nTimeStamp;
            // For example, 1,500,000 µs gives 1.5 s.
            dRet = dRet / 1000000.0;

            return dRet;
        }

        protected static Double ConvertMilliSecondsToSeconds(Int64 nTimeStamp)
        {
            Double dRet;

            dRet = nTimeStamp;
            // For example, 12,500 ms gives 12.5 s.
            dRet = dRet / 1000.0;

            return dRet;
        }

        #endregion

        #region Callback functions

        protected virtual void ProcessRDPacket(CPacket pkt)
        {
            if (null != pkt)
            {
                // The first fragment is copied so later appends do not modify the caller's packet.
                // Later chunks are appended behind any bytes carried over from the previous call.
                if (null == m_UnFinishedPacket)
                {
                    m_UnFinishedPacket = new CPacket(pkt);
                }
                else
                {
                    m_UnFinishedPacket.Append(pkt.CommandBytes, pkt.CommandLength);
                }

                if (0 < m_UnFinishedPacket.CommandLength)
                {
    				BinaryReader binReader = new BinaryReader(new MemoryStream(m_UnFinishedPacket.CommandBytes, 0, m_UnFinishedPacket.CommandLength));
                    Int64 nLastReadPos = 0;

    				if (null != binReader)
    				{
                        Int32 nPktCount = 0;

                        try
                        {
                            while (binReader.BaseStream.Position < binReader.BaseStream.Length)
                            {
                                Boolean bNavigated = false;
                                Boolean bShortFormat = true;
                                Byte ch = binReader.ReadByte();

    						    // This scans byte by byte for 'S' or 'R' followed by 'D'. A byte
    						    // after 'S'/'R' that is not 'D' is tested again as a possible
    						    // start, so "RRD" still syncs on the second 'R'. Running out of
    						    // bytes here throws EndOfStreamException, which ends the parse.
    						    while(!bNavigated)
    						    {
        						    if( 'S' == ch || 'R' == ch )
        						    {
            						    bShortFormat = ('R' == ch);
            						    ch = binReader.ReadByte();
            						    bNavigated = ('D' == ch);
        						    }
        						    else
        						    {
            						    ch = binReader.ReadByte();
								        nLastReadPos = binReader.BaseStream.Position - 1;
        						    }
    						    };
    						
    						    if( bNavigated )
    						    {
                                    // The header picks the layout. "RD" is the short format:
                                    // 2-byte channel mask, then an 8-byte timestamp in
                                    // microseconds. "SD" is a 4-byte mask, then a 4-byte timestamp
                                    // in milliseconds. One float per set mask bit follows. For
                                    // example, "RD" with mask 0x0005 carries 2 floats, so the
                                    // packet is 2 + 2 + 8 + 8 = 20 bytes.
                                    UInt32 nChannelMask = bShortFormat ? binReader.ReadUInt16() : binReader.ReadUInt32();

                                    Int64 nTimeStamp = bShortFormat ? binReader.ReadInt64() : binReader.ReadUInt32();
                                    Double dTime = bShortFormat ? ConvertMicroSecondsToSeconds(nTimeStamp) : ConvertMilliSecondsToSeconds(nTimeStamp);
                                    UInt32 nNumSamples = CountBits(nChannelMask);
                                    // A mask with no set bits still consumes its header and
                                    // timestamp, but stores nothing. Only the low 32 bits of a
                                    // microsecond timestamp reach ParsedDataPoints below; the
                                    // buffered packet keeps the full time in seconds.
                                    if (0 < nNumSamples)
                                    {
                                        float[] auData = new float[nNumSamples];
                                        for(UInt32 n = 0; n < auData.Length; n++)
                                        {
                                            auData[n] = binReader.ReadSingle();
                                        }

                                        // Data Buffer Allocation
                                        // For now we put everything into one big bucket
                                        ParsedDataPoints((UInt32)nTimeStamp, auData);
                                        CParsedDataPacket pDataPacket = new CParsedDataPacket(nNumSamples);
                                        if (pDataPacket != null)
                                        {
                                            pDataPacket.Mask = nChannelMask;
                                            pDataPacket.Time = dTime;
                                            for (uint k = 0; k < auData.Length; k++)
                                            {
                                                pDataPacket[k] = auData[k];
                                            }
                                        }

                                        if (null != m_pDataBuffer)
                                        {
                                            // Every decoded packet goes into buffer 0, whatever
                                            // its mask. With a buffer count of zero in Connect,
                                            // the packet is decoded and dropped.
                                            if ((0 < m_pDataBuffer.GetLength(0)) && (null != m_pDataBuffer[0]))
                                            {
                                                // Write one packet in data buffer
                                                MultiPortDevice poOverFlowDevice = null;
                                                // The overflow event fires only when the write fails
                                                // and the buffer names a device. The argument 0 is
                                                // the index of the buffer written.
                                                if (!m_pDataBuffer[0].WriteNext(pDataPacket, out poOverFlowDevice))
                                                {
                                                    if ((null != OnOverflowError) && (null != poOverFlowDevice))
                                                    {
                                                        OnOverflowError(0);
                                                    }
                                                }
                                            }
                                        }
                                    }
    								// This marks the end of the last complete packet. Everything
    								// before it is consumed; anything after it is kept for the
    								// next chunk.
    								nLastReadPos = binReader.BaseStream.Position;
                                    nPktCount++;
                                    m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, String.Format("MultiPortDevice Parsed #{0} ChannelMask({1:X},{2}x) Time={3}s, NextPosition={4}", nPktCount, nChannelMask, nNumSamples, dTime, nLastReadPos));
                                }
    						    else
    						    {
						            m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, "MultiPortDevice.ProcessRDPacket No header");
    						    }
                            }
                        }
    					catch(System.IO.EndOfStreamException)
    					{
                            m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, "MultiPortDevice.ProcessRDPacket: End of Stream");
    					}
                    }

                    // A packet cut off by the end of the chunk throws EndOfStreamException
                    // mid-read. Its bytes from nLastReadPos onward are moved to the front of
                    // m_UnFinishedPacket so the next RD chunk completes them. For example, 30
                    // bytes with one full 20-byte packet leave 10 bytes carried over.
                    Int64 nNewSize = binReader.BaseStream.Length - nLastReadPos;
                    if (0 < nNewSize)
                    {
                        Byte[] byRemainder = new Byte[nNewSize];
                        Array.Copy(m_UnFinishedPacket.CommandBytes, nLastReadPos, byRemainder, 0, nNewSize);
                        if (2 < nNewSize)
                        {
                            m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, String.Format("MultiPortDevice: End of Stream, Trimmed to Newsize={0} Starting with {1:X} {2:X}", nNewSize, byRemainder[0], byRemainder[1]));
                        }
                        else
                        {
                            m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, String.Format("MultiPortDevice: End of Stream, Trimmed to Newsize={0}", nNewSize));
                        }
    					m_UnFinishedPacket.Reset();
                        m_UnFinishedPacket.Append(byRemainder);
                    }
                    else
                    {
                        m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, String.Format("MultiPortDevice: End of Stream, Trimmed to Newsize={0}", nNewSize));
    					m_UnFinishedPacket.Reset();
                    }
                }
                else
	            {
				    m_DebugTracer.TraceMessage(m_DebugDeviceParseFuncMask, "MultiPortDevice.ProcessRDPacket nothing to parse");
	            }
			}
        }

        void OnProcessPortData(int nPort, CPacket pkt)
        {
            if (null != pkt)
            {
                switch ((PortType)nPort)
                {
                    case PortType.Port_IN:
                        {
                            m_INBuffer.Append(ascii.GetString(pkt.CommandBytes, 0, pkt.CommandLength));
                            if (0 < m_INBuffer.Length)
                            {
                                string strCommands = m_INBuffer.ToString();
                                int firstCR = strCommands.IndexOf('\r');
                                // Replies arrive in arbitrary chunks. Only CR-terminated lines are
                                // handled; the unterminated tail stays in m_INBuffer for the next
                                // chunk. For example, "OK\rER" handles "OK" and keeps "ER".
                                while ((strCommands.Length > 0) && (-1 != firstCR))
                                {
                                    string strLine = strCommands.Substring(0, firstCR);
                                    // ProcessINPacket marks the command completed, so only the
                                    // first non-empty line completes it. Further lines in the same
                                    // pass are discarded, and empty lines between CRs are skipped.
                                    if ((0 < strLine.Length) && (null != pkt.Command) && !pkt.Command.IsCompleted)
                                    {
                                        ProcessINPacket(pkt.Command, strLine);
                                    }
                                    strCommands = strCommands.Remove(0, firstCR + 1); // remove the first "line"
                                    firstCR = strCommands.IndexOf('\r'); // search for next \r
                                }
                                m_INBuffer.Length = 0;
                                m_INBuffer.Append(strCommands);
                            }
                        }
                        break;

                    case PortType.Port_EV:
                        {
                            m_EVBuffer.Append(ascii.GetString(pkt.CommandBytes, 0, pkt.CommandLength));
                            if (0 < m_EVBuffer.Length)
                            {
                                string strEvents = m_EVBuffer.ToString();
                                int firstCR = strEvents.IndexOf('\r');
                                // Every complete event line is parsed. The packet's command ends
                                // up holding the text of the last line in the chunk, because each
                                // line overwrites it.
                                while ((strEvents.Length > 0) && (-1 != firstCR))
                                {
                                    string strLine = strEvents.Substring(0, firstCR);
                                    ParseEVPacket(strLine);

                                    // For Sychronous Call
                                    if (null != pkt.Command)
                                    {
                                        pkt.Command.IsCompleted = true;
                                        pkt.Command.ReplyString = strLine;
                                    }

                                    strEvents = strEvents.Remove(0, firstCR + 1); // remove the first "line"
                                    firstCR = strEvents.IndexOf('\r'); // search for next \r
                                }
                                m_EVBuffer.Length = 0;
                                m_EVBuffer.Append(strEvents);
                            }
                        }
                        break;

                    case PortType.Port_RD:
                        {
                            // For Sychronous Call
                            if (null != pkt.Command)
                            {
                                pkt.Command.IsCompleted = true;
                                pkt.Command.ReplyString = "";
                            }
                            ProcessRDPacket(pkt);
                        }
                        break;
                }
            }
        }

        private static void DoManualGarbageCollect()
        {

            try
            {
                // Try to simulate "ok-to-GC" in managed language (Either UsbDeviceLib or PortRouter server module has to be managed DLL)
                // The alternative way is to give option for "Never-GC" in PortRouter Server module (.NET attribute). However, when the server starts to do GC
                // it typically does entire GC and for sizable application (with a lot of threads, objects..) it can cause significant
                // interruption for that duration. In order to avoid having such interruption, it needs to do "mini-GC" - in order to achieve
                // this, even if .NET Server needs extra handy mechanism to "ok-to-GC". However, chance is that this ok-to-GC happens relatively
                // periodically, large application would be safe to have extra periodic GC without causing heavy penalty.
                m_mxOKToGC.WaitOne(2000, false);    // This line will signal via .NET Processing level conditions allowing GC via hidden .NET event handler
            }
            catch  { }
        }

        protected virtual void OnIdleTimeout(Int32 nIdleCout) {}

        protected void OnPortIdleTimeout(Int32 nIdleCount)
        {
            // Idle timeouts come only from port 0, as only it subscribes.
            if (Ready)
            {
                OnIdleTimeout(nIdleCount);
            }
            else if (PortsReady)
            {
                m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.IdleTimeOut: NotReady but ports ready - retry IDN "));
                OnConnect(0, DeviceName);
            }

            // The call is made on idle counts 0, 10, 20 and so on. It runs through BeginInvoke so
            // the up-to-2 s wait in DoManualGarbageCollect does not hold up the port callback.
            if ((nIdleCount % 10) == 0)
            {
                ManualGarbageCollect dohardwork = new ManualGarbageCollect(DoManualGarbageCollect);
                if (null != dohardwork)
                {
                    dohardwork.BeginInvoke(null, null);
                }
            }
        }

        protected virtual void OnConnectLost(Int32 nPort)
        {
            lock(this)
            {
                m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.OnConnectLost: port = {0} ", nPort));
                // This clears only this port's bit. For example, losing port 2 masks with 0xFFFB.
                m_PortStatus = (UInt16)((m_PortStatus & Convert.ToUInt16(~(0x01 << nPort) & 0xFFFF)));
                // Partial lines are dropped so fragments from before the loss are not joined to
                // data received after reconnecting.
                m_INBuffer.Length = 0;
                m_EVBuffer.Length = 0;

                // The state is set directly rather than through CartridgeDetected, so no
                // notification fires here, and the next cartridge event always notifies.
                m_CartridgeState = CartridgeState.Unknown;

                // Report only if not recovable
                if (Ready && (false == PortsReady))
                {
                    // IdleTimeout will retry
                    Ready = false;

                    if (null != OnNetworkError)
                    {
                        OnNetworkError(-1);
                    }
                }
            }
        }

        protected virtual void OnConnect(Int32 nPort, String strName)
        {
            // The bit for nPort is set, so PortsReady becomes true once every registered port has
            // connected. For example, ports 0, 1 and 2 give 0x07.
            m_PortStatus = (UInt16)(m_PortStatus | Convert.ToUInt16(0x01 << nPort));

            m_DebugTracer.TraceMessage(m_Ports[0].DebugDataMask, String.Format("MultiPortDevice.OnConnect: port = {0}, PipeMask = {1} ", nPort, m_PortStatus));

            // A reconnect of the IN port clears Ready. OnPortIdleTimeout then re-runs this handler
            // for port 0 until Ready is set again.
            if (0 == nPort)
            {
                m_INBuffer.Length = 0;
                Ready = false;
            }
            else if (1 == nPort)
            {
                m_EVBuffer.Length = 0;
            }
        }

        protected void OnCommunicationTimeOut(Int32 nPort, CCommand cmd)
        {
            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.OnCommunicationTimeOut: port = {0}", nPort));

            // A command timeout reports the same -1 code as a lost connection.
            if (null != OnNetworkError)
            {
                OnNetworkError(-1);
            }
        }

        void MultiPortDevice_OnCommunicationRetry(int nPort, CCommand cmd)
        {
            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.MultiPortDevice_OnCommunicationRetry: port = {0} ", nPort));
            // A retry is reported as a Device_Not_Responding event with device -1 and time 0,
            // rather than as an error.
            this.ReportDeviceEvent(-1, 0, EVEventType.Device_Not_Responding, "Command reply timeout", "Command reply timeout");
        }

        protected virtual void OnQueryStatus(Int32 nStatusCount)
        {
        }

        #endregion

        #region Lock & Status      

        /// <summary>
        /// A lock value of 0 means unlocked. The cookie returned here must be passed back to
        /// ReleaseLock, which ignores any other value. While another cookie holds the lock, 0 is
        /// returned and that lock is kept.
        /// </summary>
        public Int32 AcquireLock()
        {
            Int32 nCookie = 0;
            lock (m_crDeviceLock)
            {
                if (0 == m_nDeviceLock)
                {
                    m_nDeviceLock = m_rndLock.Next(1, Int32.MaxValue);
                    nCookie = m_nDeviceLock;
                }
            }

            return nCookie;
        }

        public void ReleaseLock(Int32 nLockID)
        {
            lock (m_crDeviceLock)
            {
                if (nLockID == m_nDeviceLock)
                {
                    m_nDeviceLock = 0;
                }
            }
        }

        public Boolean IsLocked(Int32 nCookie)
        {
            Boolean bRet = false;
            lock (m_crDeviceLock)
            {
                // The caller's own cookie never counts as locked. Any other value counts as locked
                // only while a lock is held.
                if (nCookie != m_nDeviceLock)
                {
                    bRet = m_nDeviceLock != 0;
                }
            }

            return bRet;
        }

        public override Boolean PortsReady
        {
            get
            {
                // Both the router-registration mask and the connected-port mask must match. A zero
                // m_AllPorts never counts as ready.
                return ((0 < m_AllPorts) && (m_PortStatus == m_AllPorts));
            }
        }

        /// <summary>
        /// Gets or set the status polling timeout. If the timeout is zero then no status polling
        /// </summary>
        public Int32 StatusTimeout
        {
            set
            {
                m_nStatusTimeout = value;
            }
            get
            {
                return m_nStatusTimeout;
            }
        }

        /// <summary>
        /// Function for automatic status query thread
        /// </summary>
        /// <param name="obj"></param>
        static void StatusThread(object obj)
        {
            MultiPortDevice device = (MultiPortDevice)obj;

            if (null != device)
            {
                device.m_DebugTracer.TraceMessage(device.m_DebugDeviceFuncMask, " StatusThread Started.");

                Boolean bRunning = true;

                // the following loop will last until ManualResetEvent termination is set
                Int32 nStatusCount = 0;
                // StatusTimeout is reread on every pass, so a change takes effect after the
                // current wait. Zero means no polling: the thread then wakes each second only to
                // reread it. -1 waits for termination alone, and other negative values throw. The
                // count passed to OnQueryStatus advances only on polls made while Ready.
                while (bRunning)
                {
                    if (device.m_eventTermination.WaitOne(0 == device.m_nStatusTimeout ? 1000 : device.m_nStatusTimeout, false))
                    {
                        bRunning = false;
                    }
                    else
                    {
                        if (0 != device.m_nStatusTimeout && true == device.Ready)
                        {
                            device.OnQueryStatus(nStatusCount++);
                        }
                    }
                }

                device.m_DebugTracer.TraceMessage(device.m_DebugDeviceFuncMask, " StatusThread Terminted.");
            }
        }

        #endregion

        #region Command Submission

        /// <summary>
        /// Sends the command string out and returns the reply. Can be called by external applicaiton
        /// </summary>
        /// <param name="strCommand"></param>
        /// <param name="nTimeOut"></param>
        /// <returns></returns>
        public String SendCustomCommand(String strCommand, Int32 nTimeOut)
        {
            // The command is sent synchronously with nTimeOut as the read timeout. An empty
            // command, a missing reply or a NullReferenceException all return "".
            if (strCommand != String.Empty)
            {
                try
                {
                    Encoding ascii = Encoding.ASCII;

                    Byte[] aCommand = ascii.GetBytes(strCommand);

                    // Command is set for synchronous
                    CCommand cmd = new CCommand(ref aCommand, true);
                    cmd.ReadTimeout = nTimeOut;

                    CCommand cmdChange = SubmitCommand(cmd);
                    if (cmdChange != null)
                    {
                        return cmdChange.ReplyString;
                    }
                }
                catch (NullReferenceException /* err */)
                {
                	// We need to fix this before making it external to any external application
                	// This could cause problems if the connection was lost and the application
                	// tried to send a command.
                }
            }
            return "";
        }

        /// <summary>
        ///  The following function wraps all the lower level functions of sending the command to the ports.
        ///  It takes care of all the synchronization and timeout options.
        /// </summary>
        /// <param name="strCmd"></param>
        /// <param name="bWantReply"></param>
        /// <param name="bSynchronous"></param>
        /// <returns></returns>
        public virtual CCommand SubmitCommand(string strCmd, Boolean bWantReply, Boolean bSynchronous)
        {
            // A CR is ensured here. SubmitCommand(CCommand) also appends one if the last byte is
            // not CR.
            if (!strCmd.EndsWith("\r")) strCmd += "\r";
            byte[] command = CCommand.FromStringToByteArray(strCmd);

            // Create Command
            return SubmitCommand(new CCommand(ref command, bSynchronous));
        }
        
        /// <summary>
        ///  The following function wraps all the lower level functions of sending the command to the ports.
        ///  It takes care of all the synchronization and timeout options.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public CCommand SubmitCommand(CCommand cmd)
        {
            m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice.SubmitCommand " + cmd.ToString());

            if (null != cmd)
            {
                if ((null != m_Ports) && (0 < m_Ports.GetLength(0)) )
                {
                    if (m_Ports[0].IsConnected)
                    {
                        // Make sure \r is here
                        int nLen = cmd.CommandLength;
                        // An empty command is queued without a CR.
                        if (0 < nLen && cmd.CommandBytes[nLen - 1] != m_byteEndOfLine[0])
                        {
                            cmd.Append(m_byteEndOfLine);
                        }

                        // Add command to NSManager device queue!
                        m_Ports[0].AddToCommandQueue(cmd);
                        m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice.SubmitCommand added " + cmd.ToString() + " to port queue");
                    }
                    else
                    {
                        m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice.SubmitCommand: ERROR - IN port not connected yet" );
                        // With no IN connection, a synchronous caller gets " " as its reply, but
                        // still goes through WaitForCompletion below.
                        if (true == cmd.IsSynchronous)
                        {
                            cmd.ReplyString = " "; // Something wrong happend, so that we return space for empty result.
                        }
                    }
                }
                else
                {
                    m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice.SubmitCommand: ERROR - IN port doesn't exist" );
                }

                // Only synchronous commands are returned. An asynchronous submission returns null
                // even when it was queued.
                if (cmd.IsSynchronous)
                {
                    m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice.SubmitCommand(Synchronous): Waiting Begin " + cmd.ToString());
                    if (cmd.WaitForCompletion())
                    {
                        m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice.SubmitCommand(Synchronous): Waiting End " + cmd.ToString());
                    }
                    else
                    {
                        m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, "MultiPortDevice.SubmitCommand(Synchronous): Waiting End due to timeout " + cmd.ToString());
                    }

                    return cmd;
                }
            }

            return null;
        }

        public void AllocateReaderForParsedBuffer(int nDataType, ref CCirBufferPos posBuffer)
        {
            // A type outside the buffer range leaves posBuffer untouched. Connect must have been
            // given a positive buffer count, or m_pDataBuffer is null here.
            if (nDataType < m_pDataBuffer.GetLength(0))
            {
                if (posBuffer == null) posBuffer = new CCirBufferPos();
                m_pDataBuffer[nDataType].AllocateReader(ref posBuffer, null);
            }
        }

        public void DeallocateReaderForParsedBuffer(int nDataType, ref CCirBufferPos posBuffer)
        {
            if (nDataType < m_pDataBuffer.GetLength(0))
            {
                m_pDataBuffer[nDataType].DeAllocateReader(ref posBuffer);
            }
            // The position is cleared even when the type is out of range.
            posBuffer = null;
        }

        /// <summary>
        /// This function returns all the unread data for the requested Channel. The first data item is the number of packets
        /// of data, then the time, mask and data points for each data pack
        /// The first word is the number of packets - data any all time frames (4 bytes)
        /// The third word is the start time in microseconds (will be an invalid number if there are no packets) (8 bytes)
        /// Fourth word is the mask for the first packet (4 bytes)
        /// then the data points for the first packet (#channels * 4 bytes)
        /// thereafter it will alternate between time, mask and #channels
        /// Returns the length of the array in T, zero if there's an error
        /// The last item in the same data format as the call from the device to nPixelData
        ///                     or zero if there's no data.
        /// </summary>
        /// <param name="nDataType">the type of information that is requested (must be agreed by the caller & callee & check for not too big)</param>
        /// <param name="posBuffer">data area to keep track of the next available things</param>
        /// <param name="data">Pixel data</param>
        public int ReadParsedDataBuffer<T>(int nDataType, ref CCirBufferPos posBuffer, out T[] data )
        {
            data = null;

                try
                {
                    // A negative type or missing buffers throw inside this try block and give a
                    // return of 0 with data null.
                    if (nDataType < m_pDataBuffer.GetLength(0))
                    {
                        // Get the number of packets we have available
                        int numPackets = 0;
                        int unprocessedPacketsAvail = m_pDataBuffer[nDataType].GetUnreadPointCount(posBuffer, out numPackets);
                        m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("MultiPortDevice.ReadParsedDataBuffer: DataType={0} #ofPackets={1} ",
                                                                nDataType, unprocessedPacketsAvail));

                        // ignore the case where there are more packets coming in but not enough for one frame
                        if (unprocessedPacketsAvail > 0 && numPackets > 0)
                        {
                            // The layout is one count, then time, mask and points per packet. For
                            // example, 2 packets of 3 points give 6 + 2 * 2 + 1 = 11 entries: [2,
                            // t1, m1, p, p, p, t2, m2, p, p, p].
                            int outDataLength = unprocessedPacketsAvail + numPackets * 2 + 1;
                            data = new T[outDataLength];

                            if (null != data)
                            {
                                //Start with the first data item being the number of packets
                                int index = 0;
                                data[index++] = (T)Convert.ChangeType(numPackets, typeof(T));

                                for (int cbPacketCount = 0; cbPacketCount < numPackets; cbPacketCount++)
                                {
                                    // Read first packet that contains bunch of data and time information in usec resolution
                                    CParsedDataPacket pPacket;
                                    if (m_pDataBuffer[nDataType].ReadNext(ref posBuffer, out pPacket))
                                    {
                                        // Each packet's time is the value ProcessRDPacket stored,
                                        // already in seconds.
                                        data[index++] = (T)Convert.ChangeType(pPacket.Time, typeof(T));
                                        // The mask bits are reinterpreted as a float, so a float
                                        // caller recovers the mask with BitConverter. Other T
                                        // types convert the float's numeric value, so the bit
                                        // pattern is lost.
                                        data[index++] = (T)Convert.ChangeType(BitConverter.ToSingle(BitConverter.GetBytes(pPacket.Mask), 0), typeof(T));
                                        for (int i = 0; i < pPacket.GetNumPoints(); ++i)
                                        {
                                            data[index++] = (T)Convert.ChangeType(pPacket.PointAt(i), typeof(T));
                                        }
                                    }
                                    else
                                    {
                                        // we haven't set the number of packages correctly - correct it
                                        numPackets = cbPacketCount;
                                        // The count is corrected, but the array keeps its length.
                                        // Trailing entries stay at their default value, and the
                                        // returned length still counts them.
                                        data[0] = (T)Convert.ChangeType(numPackets, typeof(T));

                                        // garbage left over from the copy but we should discard it
                                        break;
                                    }
                                }
                            }
                        }

                        return (data != null) ? data.Length : 0;
                    }
                    else
                    {
                        return 0;
                    }
                }
                catch (Exception e)
                {
                    m_DebugTracer.TraceMessage(new DebugTracerMask(1), String.Format("{0}.ReadParsedDataBuffer Exception: {1}", DeviceName, e.Message));
                    m_DebugTracer.TraceMessage(new DebugTracerMask(1), String.Format("{0}.ReadParsedDataBuffer Stack trace: {1}", DeviceName, e.StackTrace));
                    data = null;
                }
                return 0;
        }
        
        public int ReadParsedDataBuffer(int nDataType, ref CCirBufferPos posBuffer, out float[] data)
        {
            // Explicitly call the templated function, otherwise it's possible that it will recursively call itself.
            return this.ReadParsedDataBuffer<float>(nDataType, ref posBuffer, out data);
        }

        protected virtual void ParsedDataPoints(UInt32 timeStamp, float[] data)
        {
        }

        #endregion

        #region Properties

        protected DebugTracerMask DebugFuncMask
        {
            get { return m_DebugDeviceFuncMask; }
        }

        protected DebugTracerMask DebugParseFuncMask
        {
            get { return m_DebugDeviceParseFuncMask; }
        }

        #endregion
    }
}
