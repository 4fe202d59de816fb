/*
 * Holds the identity and descriptor strings of one device reached through a device path. The
 * public constructor parses the vendor and product IDs from the path, opens a control pipe, and
 * reads the unit ID and the vendor, product and firmware strings through it. The pipe stays open
 * until removal, close or Dispose, each of which disposes it and raises the matching event. ReOpen
 * can then open the pipe again.
 */
using System;
using IxteLor.ZenlaVio;

namespace IxteLor.IDReader
{
    /// <summary>
    /// Information about a specific MT-Link device.
    /// </summary>
    public class ZenlaVioDeviceInfo : IDisposable
    {
        // Attributes

        private readonly string devicePath;

        private int m_uVendorID;
        private int m_uProductID;
        private ZenlaVioControlPipe m_pPipeMain;

        private string strVendor;
        private string strProduct;
        private string strFirmware;
        private DateTime firmwareVersion;

        /// <summary>
        /// Stays at UInt32.MaxValue until UpdateDescriptors reads the unit ID from the pipe.
        /// </summary>
        private uint unitId = UInt32.MaxValue;

        public ZenlaVioDeviceInfo(string devicePath)
        {
            if (devicePath == null)
            {
                throw new ArgumentNullException("devicePath");
            }
            this.devicePath = devicePath;
            ReOpen();
        }

        /// <summary>
        /// Does nothing while a pipe is open. The IDs are parsed first because UpdateDescriptors
        /// checks them to decide whether to skip the reads.
        /// </summary>
        public void ReOpen()
        {
            if (m_pPipeMain != null)
            {
                return;
            }

            ProcessDevicePath();                                    // Get VID & PID

            m_pPipeMain = new ZenlaVioControlPipe(devicePath);
            m_pPipeMain.DoOpenPipe();

            UpdateDescriptors();                                    // Get Vendor/Product Description & Version
        }

        public void UpdateDescriptors()
        {
            UpdateDescriptors(false);
        }

        /// <summary>
        /// Reads nothing when there is no pipe, or for VID 0x04b4 with PID 0x8613 unless force is
        /// true. A null descriptor ends the method early and leaves later fields as they were. A
        /// firmware string that doesn't parse as a date sets FirmwareVersion to DateTime.MinValue.
        /// </summary>
        internal void UpdateDescriptors(bool force)
        {
            if (m_pPipeMain == null)
            {
                return;
            }

            if (IsCypressFX2NoEEPROM() && !force)
            {
                return;
            }

            // The emulator has a quirk that requires that you get a zero
            // indexed string descriptor before any "real" (not index 0) string
            // descriptor.
            unitId = m_pPipeMain.GetUnitId();
            strVendor = m_pPipeMain.GetStringDescriptor(0x00);
            
            if(strVendor == null)
            {
                return;
            }
            

            // If descriptor 0 is shorter than three characters, the vendor, product and firmware
            // strings are read from indexes 1, 2 and 3 instead of 0, 1 and 2.
            uint offset = 0;
            if (strVendor.Length < 3)
            {
                offset = 1;
            }
            // Get Vendor String
            strVendor = m_pPipeMain.GetStringDescriptor(0x0u + offset);
            if(strVendor == null)
            {
                return;
            }
            
            // Get Product String
            strProduct = m_pPipeMain.GetStringDescriptor(0x01u + offset);
            if(strProduct == null)
            {
                return;
            }

            // get version string
            strFirmware = m_pPipeMain.GetStringDescriptor(0x02u + offset);
            if (strFirmware == null)
            {
                return;
            }

            if (!DateTime.TryParse(strFirmware, out firmwareVersion))
            {
                firmwareVersion = DateTime.MinValue;
            }

        }

        /// <summary>
        /// Reads the four characters after "vid_" or "pid_", in any case, as hex:
        /// "vid_04b4&amp;pid_8613&amp;" gives 0x04B4 and 0x8613. At least one character must follow
        /// the four digits; otherwise, or when there is no match, the ID keeps its earlier value.
        /// Characters that aren't hex digits make Int32.Parse throw FormatException.
        /// </summary>
        private void ProcessDevicePath()
        {
            // Get Vendor ID
            int nLoc = devicePath.IndexOf("vid_", StringComparison.CurrentCultureIgnoreCase);
            if (nLoc >= 0 && nLoc + 8 < devicePath.Length)
            {
                m_uVendorID = Int32.Parse(devicePath.Substring(nLoc + 4, 4), System.Globalization.NumberStyles.HexNumber);
            }

            // Get Product ID
            nLoc = devicePath.IndexOf("pid_", StringComparison.CurrentCultureIgnoreCase);
            if (nLoc >= 0 && nLoc + 8 < devicePath.Length)
            {
                m_uProductID = Int32.Parse(devicePath.Substring(nLoc + 4, 4), System.Globalization.NumberStyles.HexNumber);
            }
        }

        /// <summary>
        /// Builds from a pipe that is already open. The path comes from the pipe and the IDs are
        /// parsed, but no descriptors are read, so the strings stay null.
        /// </summary>
        private ZenlaVioDeviceInfo(ZenlaVioControlPipe controlPipe)
        {
            m_pPipeMain = controlPipe;

            // Store Device Path
            devicePath = controlPipe.GetDevicePath();

            ProcessDevicePath();
        }

        public static ZenlaVioDeviceInfo RestartPoweredDownDevice(ZenlaVioControlPipe controlPipe)
        {
            throw new NotSupportedException();
        }
        #region AccessorMethods

        public uint UnitId
        {
            get
            {
                return unitId;
            }
        }

        public int ProductID
        {
            get
            {
                return m_uProductID;
            }
        }

        public int VendorID
        {
            get
            {
                return m_uVendorID;
            }
        }

        public string DevicePath
        {
            get
            {
                return devicePath;
            }
        }

        public ZenlaVioControlPipe ControlPipe
        {
            get
            {
                return m_pPipeMain;
            }
        }

        public String VendorString
        {
            get
            {
                return strVendor;
            }
        }

        public String ProductString
        {
            get
            {
                return strProduct;
            }
        }

        public String FirmwareString
        {
            get
            {
                return strFirmware;
            }
        }

        public DateTime FirmwareVersion
        {
            get
            {
                return firmwareVersion;
            }
        }

        #endregion


        /// <summary>
        /// The pipe is disposed before the handlers run, so IsOpen is false inside them. Copying
        /// the event to a local means the null check and the call use the same delegate.
        /// </summary>
        internal void OnDeviceRemoved()
        {
            DisposePipe();
            var evt = DeviceRemoved;
            if (evt != null) evt(this);
        }

        internal void OnDeviceClosed()
        {
            DisposePipe();
            var evt = DeviceClosed;
            if (evt != null) evt(this);
        }

        public event ZenlaVioDeviceRemovedEventHandler DeviceRemoved;
        public event ZenlaVioDeviceClosedEventHandler DeviceClosed;

        #region Implementation of IDisposable

        private bool disposed;
        /// <summary>
        /// The lock and the flag make only the first call close the pipe and raise DeviceClosed.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                OnDeviceClosed();
            }
        }

        #endregion

        /// <summary>
        /// Only releases the pipe and raises no event.
        /// </summary>
        ~ZenlaVioDeviceInfo()
        {
            DisposePipe();
        }

        /// <summary>
        /// Nulling the field makes IsOpen report false and lets ReOpen open a new pipe.
        /// </summary>
        private void DisposePipe()
        {
            if (m_pPipeMain != null)
            {
                m_pPipeMain.Dispose();
                m_pPipeMain = null;
            }
        }

        public bool IsOpen
        {
            get { return !(m_pPipeMain == null); }
        }

        public bool IsCypressFX2NoEEPROM()
        {
            return VendorID == 0x04b4 && ProductID == 0x8613;
        }

        public bool IsWmr4U()
        {
            return VendorID == 0x6666 && ProductID == 0x7171;
        }
    }
}
