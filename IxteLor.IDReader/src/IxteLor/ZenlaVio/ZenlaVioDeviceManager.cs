using System;
using System.Collections.Generic;
using System.Linq;
using IxteLor.IDReader;

namespace IxteLor.ZenlaVio
{
    /// <summary>
    /// Tracks ZenlaVio readers by device interface path, using the fixed interface class GUID below
    /// both for enumeration and for change notifications.
    /// </summary>
    public class ZenlaVioDeviceManager
    {
        // this hard-codes the GUID for ZenlaVio USB devices.
        public static Guid GUID_ZENLAVIO = new Guid("101CDC60-1B2C-48af-8E2A-4B9D30B96F8D");

        /// <summary>
        /// Returns the interface paths of every ZenlaVio reader currently present; an empty list when
        /// none are attached.
        /// </summary>
        public IList<string> FindDevices()
        {
            List<string> devicePaths = new List<string>();

            IntPtr hardwareDevices;
            Guid classGuid;
            Win32.SP_DEVICE_INTERFACE_DATA deviceInterfaceData;

            classGuid = GUID_ZENLAVIO;
            deviceInterfaceData = new Win32.SP_DEVICE_INTERFACE_DATA();
            // SetupDiEnumDeviceInterfaces requires cbSize to match the marshalled structure size,
            // or the call fails.
            deviceInterfaceData.cbSize = (uint) System.Runtime.InteropServices.Marshal.SizeOf(deviceInterfaceData);

            //
            // Get a list of all devices with type of DIGCF_PRESENT | DIGCF_DEVICEINTERFACE.
            //
            hardwareDevices = Win32.SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero,
                Win32.DiGetClassFlags.DIGCF_PRESENT | Win32.DiGetClassFlags.DIGCF_DEVICEINTERFACE);

            // The index counts interfaces within the set, so it must advance even when the detail
            // lookup below fails, or the loop would never end.
            uint deviceIndex = 0;
            while (true)
            {
                bool success;

                //
                // Step through the list and inspect each item in the handle created by SetupDiGetClassDevs()
                //
                success = Win32.SetupDiEnumDeviceInterfaces(hardwareDevices, IntPtr.Zero,
                    ref classGuid, deviceIndex, ref deviceInterfaceData);
                // Enumeration stops at the first failure, which is how the end of the set is
                // reported.
                if (!success)
                    break;

                deviceIndex += 1;

                // First call passes no buffer only to learn the required detail size into
                // detailSize.
                uint detailSize = 0;
                Win32.SetupDiGetDeviceInterfaceDetail(hardwareDevices, ref deviceInterfaceData,
                    IntPtr.Zero, 0, out detailSize, IntPtr.Zero);

                var detailData = new Win32.SP_DEVICE_INTERFACE_DETAIL_DATA();
                // cbSize must be the size SetupAPI expects for the fixed header, not the managed
                // struct size: 8 on 64-bit, and 4 plus one character (6 with Unicode) on 32-bit. A
                // wrong value makes the detail call fail.
                if (IntPtr.Size == 8)
                {
                    detailData.cbSize = 8; // for 64-bit
                }
                else
                {
                    detailData.cbSize = (uint)(4 + System.Runtime.InteropServices.Marshal.SystemDefaultCharSize);
                }

                uint requiredSize = detailSize;
                bool bSuccess = Win32.SetupDiGetDeviceInterfaceDetail(hardwareDevices, ref deviceInterfaceData, ref detailData, requiredSize, out detailSize, IntPtr.Zero);

                if (bSuccess)
                {
                    // DevicePath is a fixed char buffer, so the text is cut at the first null
                    // terminator.
                    string devicePath = new String(detailData.DevicePath);
                    devicePath = devicePath.Substring(0, devicePath.IndexOf('\0'));
                    int length = devicePath.Length;
                    char[] charDevicePath = new char[length];
                    devicePath.CopyTo(0, charDevicePath, 0, length);
                    devicePath = new string(charDevicePath);
                    devicePaths.Add(devicePath);
                }
            }

            Win32.SetupDiDestroyDeviceInfoList(hardwareDevices);
            return devicePaths;
        }

        /// <summary>
        /// The live list is exposed, so callers see additions and removals made by
        /// RefreshDeviceList and the close/remove handlers.
        /// </summary>
        public IList<ZenlaVioDeviceInfo> ManagedDevices
        {
            get
            {
                return managedDevices;
            }
        }

        private readonly IList<ZenlaVioDeviceInfo> managedDevices = new List<ZenlaVioDeviceInfo>();

        public event ZenlaVioDeviceFoundEventHandler ZenlaVioDeviceFound;

        /// <summary>
        /// Builds an unmanaged DEV_BROADCAST_DEVICEINTERFACE filtered to the ZenlaVio class GUID. The
        /// buffer comes from AllocHGlobal and is returned to the caller, who owns it.
        /// </summary>
        public static IntPtr CreateDevBroadcastDeviceInterface()
        {
            Win32.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new Win32.DEV_BROADCAST_DEVICEINTERFACE();
            int size = System.Runtime.InteropServices.Marshal.SizeOf(devBroadcastDeviceInterface);

            // The receiver reads dbcc_size to know how much of the structure is valid, so it must
            // be the marshalled size.
            devBroadcastDeviceInterface.dbcc_size = size;
            devBroadcastDeviceInterface.dbcc_devicetype = Win32.DBT_DEVTYP_DEVICEINTERFACE;
            devBroadcastDeviceInterface.dbcc_reserved = 0;
            devBroadcastDeviceInterface.dbcc_classguid = GUID_ZENLAVIO;
            devBroadcastDeviceInterface.dbcc_name = null;

            // Set up a buffer for the msg parameter of registerDeviceNotification

            IntPtr devBroadcastDeviceInterfaceBuffer = new IntPtr();

            // Allocate some memory for the buffer.

            devBroadcastDeviceInterfaceBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);

            // Copy the DEV_BROADCAST_DEVICEINTERFACE structure to the buffer.

            System.Runtime.InteropServices.Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            return devBroadcastDeviceInterfaceBuffer;
        }

        /// <summary>
        /// Asks Windows to send WM_DEVICECHANGE to this window for ZenlaVio interface arrivals and
        /// removals.
        /// </summary>
        public void RegisterHWndNotifications(IntPtr hWnd)
        {
            Win32.RegisterDeviceNotification(hWnd, CreateDevBroadcastDeviceInterface(), Win32.DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        /// <summary>
        /// wParam holds the DBT_* event code and lParam points at a DEV_BROADCAST header, or is
        /// zero for events without data.
        /// </summary>
        public void Handle_WM_DEVICECHANGE(IntPtr wParam, IntPtr lParam)
        {
            HandleDeviceNotification(wParam.ToInt32(), lParam);
        }

        /// <summary>
        /// Returns the interface path from a device-interface broadcast, or null for any other
        /// broadcast type. Only the header is read first, because the full interface layout is
        /// valid only when the type matches.
        /// </summary>
        public static String GetDeviceName(IntPtr eventData)
        {
            Win32.DEV_BROADCAST_HDR devInfoHeader = (Win32.DEV_BROADCAST_HDR)System.Runtime.InteropServices.Marshal.PtrToStructure(eventData, typeof(Win32.DEV_BROADCAST_HDR));

            if (devInfoHeader.dbcc_devicetype == Win32.DBT_DEVTYP_DEVICEINTERFACE)
            {
                Win32.DEV_BROADCAST_DEVICEINTERFACE deviceInterfaceData = (Win32.DEV_BROADCAST_DEVICEINTERFACE)System.Runtime.InteropServices.Marshal.PtrToStructure(eventData, typeof(Win32.DEV_BROADCAST_DEVICEINTERFACE));

                // need to remove trailing 0 chars.
                string devicePath = new string(deviceInterfaceData.dbcc_name);
                // dbcc_name is a fixed-size buffer, so everything from the first null onward is
                // dropped.
                devicePath = devicePath.Substring(0, devicePath.IndexOf('\0'));
                return devicePath;
            }
            return null;
        }

        private void LogDeviceNotification(int eventType, IntPtr eventData)
        {
            switch (eventType)
            {
                case Win32.DBT_DEVICEARRIVAL:
                    string devicePath = GetDeviceName(eventData);
                    Console.WriteLine(String.Format("{0} Device {1} arrived", DateTime.Now, devicePath));
                    break;

                case Win32.DBT_DEVICEREMOVECOMPLETE:
                    string devicePath2 = GetDeviceName(eventData);
                    Console.WriteLine(String.Format("{0} Device {1} removed", DateTime.Now, devicePath2));
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Any arrival, removal or node change triggers a full rescan rather than trusting the
        /// single path in the event.
        /// </summary>
        public void HandleDeviceNotification(int eventType, IntPtr eventData)
        {
            LogDeviceNotification(eventType, eventData);

            switch (eventType)
            {
                // called when the device nodes change (DBT_DEVNODES_CHANGED)
                case Win32.DBT_DEVNODES_CHANGED:
                // called when device is connected
                case Win32.DBT_DEVICEARRIVAL:
                // called when device is disconnected
                case Win32.DBT_DEVICEREMOVECOMPLETE:
                    // handle the change by scanning for devices
                    RefreshDeviceList();
                    break;
            }
        }

        /// <summary>
        /// Diffs a fresh scan against the managed list: paths still present are left alone, new
        /// paths raise ZenlaVioDeviceFound, and missing units get OnDeviceRemoved and are dropped.
        /// </summary>
        public void RefreshDeviceList()
        {
            IList<string> discoveredDevices = FindDevices();
            IList<ZenlaVioDeviceInfo> removedDevices = new List<ZenlaVioDeviceInfo>();

            foreach (ZenlaVioDeviceInfo deviceInfo in this.ManagedDevices)
            {
                string path = deviceInfo.DevicePath;
                // it still exists - remove it from the discoveredDevices list and no more processing
                // for this device as it's alreay managed
                string found = null;
                foreach (string foundPath in discoveredDevices)
                {
                    // Paths are matched case-insensitively, since the same interface can be
                    // reported with different casing.
                    if (String.Compare(foundPath, path, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        found = foundPath;
                        break;
                    }
                }
                if (found != null)
                {
                    // Matched paths are taken out of the scan so that only new ones remain
                    // afterward.
                    discoveredDevices.Remove(found);
                }
                else
                {
                    // Removals are collected and applied after the loop, because ManagedDevices
                    // cannot change while it is being enumerated.
                    removedDevices.Add(deviceInfo);
                }
            }

            // anything left in the 'discovered' list is new and needs to be added
            foreach (string foundPath in discoveredDevices)
            {
                this.OnDeviceFound(foundPath);
            }

            // any devices in the managed list that are no longer in the set of discovered devices is gone.
            foreach (ZenlaVioDeviceInfo deviceInfo in removedDevices)
            {
                deviceInfo.OnDeviceRemoved();
                // The DeviceRemoved handler may already have removed this entry; removing again
                // from a List is harmless.
                this.managedDevices.Remove(deviceInfo);
            }
        }

        /// <summary>
        /// A unit is only added to ManagedDevices when someone subscribes to ZenlaVioDeviceFound.
        /// Otherwise it is not tracked, and it will show up as new again on the next scan.
        /// </summary>
        private void OnDeviceFound(string name)
        {
            Console.WriteLine("{0} OnDeviceFound {1}", DateTime.Now, name);
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot cause a null invocation.
            var onDevice = this.ZenlaVioDeviceFound;
            if (onDevice != null)
            {
                ZenlaVioDeviceInfo deviceInfo = new ZenlaVioDeviceInfo(name);
                this.ManagedDevices.Add(deviceInfo);
                // add eventhandlers for removal/closing to the deviceInfo object
                deviceInfo.DeviceClosed += this.DeviceClosedOrRemovedEventHandler;
                deviceInfo.DeviceRemoved += this.DeviceClosedOrRemovedEventHandler;

                // Subscribers are notified only after the unit is in the list and its close/remove
                // hooks are attached.
                onDevice(deviceInfo);
            }

        }

        /// <summary>
        /// Both DeviceClosed and DeviceRemoved events for a ZenlaVioDeviceInfo object should be handled in
        /// the same way, removing it from this.ManagedDevices, so we can use the same delegate for both
        /// events, subscribed for by the OnDeviceFound event.
        /// </summary>
        /// <param name="deviceInfo"></param>
        private void DeviceClosedOrRemovedEventHandler(ZenlaVioDeviceInfo deviceInfo)
        {
            this.managedDevices.Remove(deviceInfo);
        }

        private void OnDeviceRemoved(string name)
        {
            ZenlaVioDeviceInfo foundDevice = null;
            foreach (ZenlaVioDeviceInfo info in ManagedDevices)
            {
                if (info.DevicePath == name)
                {
                    foundDevice = info;
                    break;
                }
            }
            if (foundDevice == null)
                return;
            foundDevice.OnDeviceRemoved();
            ManagedDevices.Remove(foundDevice);
        }

        /// <summary>
        /// Gets device notifications through a Windows service control handler instead of a window,
        /// for running without a message loop.
        /// </summary>
        internal class ServiceNotificationManager
        {
            private readonly string serviceName;
            private readonly IntPtr serviceHandle;
            private readonly ZenlaVioDeviceManager deviceManager;

            public delegate void ServiceStopEventHandler();
            public event ServiceStopEventHandler ServiceStop;

            private IntPtr deviceEventHandle;

            private void Stop()
            {
                ServiceStopEventHandler handler = ServiceStop;
                if (handler != null)
                {
                    handler();
                }
            }

            /// <summary>
            /// The delegate is kept in a field so the garbage collector cannot collect it while
            /// native code still holds the callback.
            /// </summary>
            private Win32.ServiceControlHandlerEx myCallback;

            public void Start()
            {
                myCallback = new Win32.ServiceControlHandlerEx(this.ServiceControlHandler);
                Win32.RegisterServiceCtrlHandlerEx(serviceName, myCallback, IntPtr.Zero);
                // Registration goes through the service status handle, so the events arrive as
                // control code 11 in ServiceControlHandler.
                deviceEventHandle = Win32.RegisterDeviceNotification(serviceHandle, ZenlaVioDeviceManager.CreateDevBroadcastDeviceInterface(), Win32.DEVICE_NOTIFY_SERVICE_HANDLE);
            }

            public ServiceNotificationManager(string serviceName, IntPtr serviceHandle, ZenlaVioDeviceManager deviceManager)
            {
                this.serviceName = serviceName;
                this.serviceHandle = serviceHandle;
                this.deviceManager = deviceManager;
            }
            private int ServiceControlHandler(int control, int eventType, IntPtr eventData, IntPtr context)
            {
                // using ints to allow matching with constants from the DBCC macros
                switch (control)
                {
                    case Win32.SERVICE_CONTROL_STOP: // NOTE: Stop/1 and Shutdown/5
                    case Win32.SERVICE_CONTROL_SHUTDOWN:
                        // Device notifications are unregistered before raising ServiceStop, so no
                        // broadcasts arrive during shutdown.
                        Win32.UnregisterDeviceNotification(deviceEventHandle);
                        Stop();
                        break;
                    case Win32.SERVICE_CONTROL_DEVICEEVENT: // BDcast/11
                        this.deviceManager.HandleDeviceNotification(eventType, eventData);
                        break;
                    case 2: // NOTE: Pause/2 and Continue/3, which are currently ignored.
                    case 3: // see http://msdn.microsoft.com/en-us/library/windows/desktop/ms685049%28v=vs.85%29.aspx for possible numbers
                    default:
                        break;
                }

                // Returning 0 (NO_ERROR) reports every control as handled, including the ignored
                // ones.
                return 0;
            }
        }
    }
}
