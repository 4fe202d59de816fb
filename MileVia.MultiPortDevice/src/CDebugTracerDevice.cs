using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using MileVia.UtilDebugTracer;

namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// Base of the devices: owns the device's DebugTracer and keeps its debug options (mask, log
    /// size, Simulation) in the registry under RegistryPath, one key per device name.
    /// </summary>
    public abstract class CDebugTracerDevice : IDisposable
    {
        public delegate void OnDeviceInitializedDelegate(String strDeviceName);

        /// <summary>
        /// Raised each time the device becomes ready.
        /// </summary>
        public event OnDeviceInitializedDelegate OnDeviceInitialized;

        protected DebugTracer m_DebugTracer = new DebugTracer();

        private bool m_bReady;
        private bool m_bSimulation;
        private CDeviceInfo m_DeviceInfo = new CDeviceInfo();

        #region Debug options

        /// <summary>
        /// Loads the debug options of this device (bSave false) or saves them (bSave true), and
        /// sets the tracer's log file, registry path and window caption for this device.
        /// </summary>
        public void UpdateDebugOptions(bool bSave)
        {
            m_DebugTracer.LogFileName = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MileVia"), DeviceName + "_Debug.log");
            m_DebugTracer.RegistryPath = @"SOFTWARE\MileVia\MultiPortDevice\" + DeviceName;
            m_DebugTracer.WindowCaption = DeviceName;

            DebugTracerMask mask = m_DebugTracer.Mask;
            if (bSave)
            {
                int nLogBits = 0, nShowBits = 0;
                foreach (DebugTrace category in Enum.GetValues(typeof(DebugTrace)))
                {
                    if (mask.GetLogBit(category)) nLogBits |= 1 << (int)category;
                    if (mask.GetShowBit(category)) nShowBits |= 1 << (int)category;
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(m_DebugTracer.RegistryPath))
                {
                    key.SetValue("LogMask", nLogBits);
                    key.SetValue("ShowMask", nShowBits);
                    key.SetValue("MaxLogLength", mask.MaxLogLength);
                    key.SetValue("MaxLogFileSize", (int)m_DebugTracer.MaxLogFileSize);
                    key.SetValue("Simulation", m_bSimulation ? 1 : 0);
                }
            }
            else
            {
                m_DebugTracer.MaxLogFileSize = 10 * 1024 * 1024;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_DebugTracer.RegistryPath))
                {
                    if (null != key)
                    {
                        DebugTracerMask loaded = new DebugTracerMask(false);
                        int nLogBits = (int)key.GetValue("LogMask", 0);
                        int nShowBits = (int)key.GetValue("ShowMask", 0);
                        foreach (DebugTrace category in Enum.GetValues(typeof(DebugTrace)))
                        {
                            loaded.SetLogBit(category, 0 != (nLogBits & (1 << (int)category)));
                            loaded.SetShowBit(category, 0 != (nShowBits & (1 << (int)category)));
                        }
                        loaded.MaxLogLength = (int)key.GetValue("MaxLogLength", mask.MaxLogLength);
                        m_DebugTracer.MaxLogFileSize = (uint)(int)key.GetValue("MaxLogFileSize", (int)m_DebugTracer.MaxLogFileSize);
                        m_bSimulation = 0 != (int)key.GetValue("Simulation", 0);
                        m_DebugTracer.Mask = loaded;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the debug options dialog; on Apply the running tracer takes the new options and
        /// they are saved. Returns true when applied.
        /// </summary>
        public bool ShowDebugOptions()
        {
            using (CDebugOptionsForm form = new CDebugOptionsForm(this))
            {
                if (DialogResult.OK == form.ShowDialog())
                {
                    m_DebugTracer.Mask = m_DebugTracer.Mask;    // wakes the tracer to apply the edited mask
                    UpdateDebugOptions(true);
                    return true;
                }
            }
            return false;
        }

        #endregion

        public virtual void Dispose()
        {
            if (null != m_DebugTracer)
            {
                m_DebugTracer.Terminate();
            }
        }

        #region Properties

        public DebugTracer DebugTracer
        {
            get { return m_DebugTracer; }
        }

        public abstract bool PortsReady { get; }

        /// <summary>
        /// Raises OnDeviceInitialized when the device turns ready.
        /// </summary>
        public bool Ready
        {
            get { return m_bReady; }
            set
            {
                bool bWasReady = m_bReady;
                m_bReady = value;
                if (value && !bWasReady && (null != OnDeviceInitialized))
                {
                    OnDeviceInitialized(DeviceName);
                }
            }
        }

        public bool Simulation
        {
            get { return m_bSimulation; }
            set { m_bSimulation = value; }
        }

        public virtual string DeviceName
        {
            get { return GetType().Name; }
        }

        public CDeviceInfo DeviceInfo
        {
            get { return m_DeviceInfo; }
        }

        #endregion
    }
}
