using System;
using MileVia;
using MileVia.MultiPortDevice;


namespace IVISDevices
{
    public abstract class DeviceBase : MultiPortDevice, IDeviceBase
    {
        protected int m_cmdStatus = 0;
        protected int m_eventCode = 0;
        protected int m_errorCode = 0;
        protected String m_errorMsg;
        protected String m_eventMsg;
        protected const int NetworkError = -1;
        protected bool m_devicesInitialized = false;
        #region Public Methods

        /// <summary>
        /// Subclasses will provide this...
        /// </summary>
        public abstract int GetDeviceNumber();

        /// <summary>
        /// ResetStatusCache runs before the handlers are attached and before Connect, so every
        /// message field is an empty string rather than null from the start.
        /// </summary>
        protected DeviceBase(int deviceType, params String[] portNames)
            : base()
        {
            ResetStatusCache();

            this.OnNetworkError += new OnNetworkErrorDelegate(DeviceBase_OnNetworkError);
            this.OnCommandReplyError += new OnCommandReplyErrorDelegate(DeviceBase_OnCommandReplyError);
            this.OnServerError += new OnServerErrorDelegate(DeviceBase_OnServerError);
            this.OnDeviceEvent += new OnDeviceEventDelegate(DeviceBase_OnDeviceEvent);
            this.OnDeviceError += new OnDeviceErrorDelegate(DeviceBase_OnDeviceError);
            this.OnDeviceInitialized += new OnDeviceInitializedDelegate(DeviceBase_OnDeviceInitialized);

            // Connecting starts inside the constructor, so subclass constructor bodies run after
            // the connection attempt has begun.
            Connect(deviceType, portNames, 1);
        }

        protected virtual void DeviceBase_OnDeviceError(double dTime, int nEvent, string strMessage, string strDetail)
        {
            m_errorCode = nEvent;
            m_errorMsg = dTime.ToString() + " - " + nEvent.ToString() + " - " + strMessage + " - " + strDetail;
            if (m_DebugTracer != null)
            {
                m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("{0}.OnDeviceError: errorMsg = {1}", this.DeviceName, m_errorMsg));
            }
        }

        protected virtual void DeviceBase_OnDeviceEvent(double dTime, int nEvent, string strMessage, string strDetail)
        {
            // The code is always reset to 0 here; nEvent goes only into the message text.
            m_eventCode = 0; // 0 = no error
            m_eventMsg = dTime.ToString() + " - " + nEvent.ToString() + " - " + strMessage + " - " + strDetail;
            if (m_DebugTracer != null)
            {
                m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("{0}.OnDeviceEvent: eventMsg = {1}", this.DeviceName, m_eventMsg));
            }
        }

        protected virtual void DeviceBase_OnServerError(int nErrorCode, string strMessage)
        {
            m_errorCode = nErrorCode;
            m_errorMsg = strMessage;
            if (m_DebugTracer != null)
            {
                m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("{0}.OnServerError: errorMsg = {1}", this.DeviceName, m_errorMsg));
            }
        }

        protected virtual void DeviceBase_OnCommandReplyError(int nErrorCode, string strReply)
        {
            m_errorCode = nErrorCode;
            m_errorMsg = strReply;
            if (m_DebugTracer != null)
            {
                m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("{0}.OnCommandReplyError: errorMsg = {1}", this.DeviceName, m_errorMsg));
            }
        }

        protected virtual void DeviceBase_OnNetworkError(int nNetworkError)
        {
            m_errorCode = nNetworkError;
            m_errorMsg = "Network Error";
            if (m_DebugTracer != null)
            {
                m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("{0}.OnNetworkError: errorMsg = {1}", this.DeviceName, m_errorMsg));
            }
        }

        protected virtual void DeviceBase_OnDeviceInitialized(String strDeviceName)
        {
            // A device reporting initialization is initialized, as after Initialize(true).
            m_devicesInitialized = true;
            m_errorCode = 0;
            if (m_DebugTracer != null)
            {
                m_DebugTracer.TraceMessage(m_DebugDeviceFuncMask, String.Format("{0}.OnDeviceInitialized", strDeviceName));
            }
        }

        /// <summary>
        /// Waits until connection becomes ready, but not more than max waiting time
        /// If times out, returns not ready
        /// </summary>
        /// <returns>true if device connected and ready; false otherwise</returns>
        public virtual bool Connect()
        {
            // Polls about 10 times at 500 ms, which is roughly 5 s at most, then waits another 100
            // ms; it returns false if the device is still not ready.
            if (!this.IsConnected())
            {
                int i = 0;
                while (!this.IsConnected())
                {
                    if (++i >= 10)
                        break;
                    System.Threading.Thread.Sleep(500); // time out in 5 seconds
                }
                System.Threading.Thread.Sleep(100);
            }

            return this.IsConnected(); // returns multiport connection status
        }

        /// <summary>
        /// Disconnects
        /// </summary>
        /// <returns>disconnect result</returns>
        public virtual bool Disconnect()
        {
            /* Reset static variables */
            ResetStatusCache();
            return true;
        }

        /// <summary>
        /// Returns true if the device is connected and ready
        /// </summary>
        /// <returns>true if connected, false otherwise</returns>
        public bool IsConnected()
        {
            return this.Ready;
        }

        /// <summary>
        /// Determines whether all 3 (in/event/rd) ports are connected for device
        /// </summary>
        /// <returns>true if connected, false otherwise</returns>
        public bool IsPortsReady()
        {
            return base.PortsReady;
        }

        public virtual void Initialize(bool initValue)
        {
            this.DeviceInitialized = initValue;
        }

        #region debug trace
        /// <summary>
        /// Update debug trace for the device (all port pipes). To update only one, use port's UpdateDebugOptions()
        /// </summary>
        public virtual void UpdateDebugOptions()
        {
            base.UpdateDebugOptions(false);
        }

        /// <summary>
        /// Super class for debug trace
        /// </summary>
        /// <returns>boolean able to find device info or not</returns>
        public virtual bool ShowDebugOptions()
        {
            return base.ShowDebugOptions();
        }

        #endregion debug trace

        #region IDeviceBase implementation

        public virtual bool IsInitialized()
        {
            return m_devicesInitialized;
        }

        public virtual String GetName()
        {
            return this.DeviceName;
        }

        public String GetManufacturer()
        {
            return base.DeviceInfo.Manufacturer;
        }

        public String GetSerialNumber()
        {
            return base.DeviceInfo.SerialNumber;
        }

        public String GetBoardType()
        {
            return base.DeviceInfo.DeviceType;
        }

        public String GetFirmwareVersion()
        {
            return base.DeviceInfo.FirmwareVersion;
        }

        public int GetCommandStatus()
        {
            // Returns 1 rather than the last status until the device is marked initialized.
            if (IsInitialized())
                return CMDStatus;
            else
                return 1;
        }

        public int GetEventCode()
        {
            return m_eventCode;
        }

        public int GetErrorCode()
        {
            return m_errorCode;
        }

        /// <summary>
        /// The caller must supply a buffer of at least m_eventMsg.Length chars; no terminator is
        /// written, and the return value is the number of chars copied.
        /// </summary>
        unsafe public int GetEventMsg(char* buffer)
        {
            if (this != null)
            {
                for (int i = 0; i < m_eventMsg.Length; ++i)
                {
                    // ToCharArray builds a new array on every pass, so copying takes time that
                    // grows with the square of the length.
                    buffer[i] = m_eventMsg.ToCharArray()[i];
                }

                return m_eventMsg.Length;
            }

            return 0;
        }

        /// <summary>
        /// Same contract as GetEventMsg: the buffer must be large enough, nothing terminates the
        /// text, and the char count is returned.
        /// </summary>
        unsafe public int GetErrorMsg(char* buffer)
        {
            if (this != null)
            {
                for (int i = 0; i < m_errorMsg.Length; ++i)
                {
                    buffer[i] = m_errorMsg.ToCharArray()[i];
                }

                return m_errorMsg.Length;
            }

            return 0;
        }

        public int CMDStatus
        {
            get { return m_cmdStatus; }
            set { m_cmdStatus = value; } // status of last command sent
        }

        public bool DeviceInitialized
        {
            get { return m_devicesInitialized; }
            set { m_devicesInitialized = value; }
        }


        #endregion IDeviceBase implementation

        #endregion

        #region Protected Methods

        // Callback - don't allow unhandled exceptions propagate to outer callback
        //          - called when the device is ready, only if it was connected before being ready, see MultiPortDevice.cpp: OnConnect()
        protected override void OnConnect(int nPort, string strName)
        {
            lock (this)
            {
                m_DebugTracer.TraceMessage(m_Ports[0].DebugDataMask,
                    string.Format("{0}.OnConnect: port = {1} ", this.DeviceName, nPort));
                // Get Protocol info
                base.OnConnect(nPort, strName);

                // The module ID is requested only once all ports are ready; a port that connects
                // on its own is only logged.
                if (this.PortsReady)
                {
                    // The cache is reset before the ID exchange, so status left over from before
                    // the reconnect is cleared and the exchange's own status is kept.
                    ResetStatusCache();

                    // Synchronous - get module id is always sent when the communications are established
                    SubmitCmdModuleID();
                }
                else
                {
                    m_DebugTracer.TraceMessage(m_Ports[0].DebugDataMask,
                        String.Format("{0}.NotReady: port = {1}, status = {2}", this.DeviceName, nPort, m_PortStatus));
                }
            }
        }

        protected override void OnConnectLost(int nPort)
        {
            base.OnConnectLost(nPort);
        }

        /// <summary>
        /// Command sent for synchronization
        /// </summary>
        public MileVia.MultiPortDevice.CCommand SubmitCmdModuleID()
        {
            m_DebugTracer.TraceMessage(
                m_DebugDeviceFuncMask, String.Format("{0}.SubmitCmdModuleID ", this.DeviceName));
            // The base submits this command and returns its reply object.
            return this.SubmitCommand(new CommandIDN());
        }

        protected virtual void ResetStatusCache()
        {
            CMDStatus = 0;
            m_errorMsg = "";
            m_eventMsg = "";
            m_eventCode = 0;
            m_errorCode = 0;
            m_devicesInitialized = false;
        }
        #endregion

        string IDeviceBase.SendCustomCommand(string strCommand, int nTimeout)
        {
            return base.SendCustomCommand(strCommand, nTimeout);
        }
    }
}
