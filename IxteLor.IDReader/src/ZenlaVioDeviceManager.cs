/*
 * Keeps a list of connected readers in step with the hardware. FindDevices uses SetupAPI to list
 * the device paths currently present for one interface GUID. RefreshDeviceList compares those
 * paths with managedDevices, raises the found event for new paths and calls OnDeviceRemoved on
 * entries that have gone. Device-change notifications reach HandleDeviceNotification either from a
 * window's WM_DEVICECHANGE or from the nested service control handler, and each relevant
 * notification triggers a full rescan.
 */
namespace IxteLor.IDReader
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    internal class ZenlaVioDeviceManager
    {
        /// <summary>
        /// Interface class GUID used for both enumeration and the notification filter.
        /// </summary>
        public static Guid GUID_ZENLAVIO = new Guid("101CDC60-1B2C-48af-8E2A-4B9D30B96F8D");

        /// <summary>
        /// Shared by RefreshDeviceList, OnDeviceFound and the closed/removed handler. Entries are
        /// added only in OnDeviceFound.
        /// </summary>
        private readonly IList<ZenlaVioDeviceInfo> managedDevices = new List<ZenlaVioDeviceInfo>();

        public IList<ZenlaVioDeviceInfo> ManagedDevices
        {
            get { return this.managedDevices; }
        }

        public IList<string> FindDevices()
        {
            var devices = new List<string>();

#pragma warning disable 219,168
            IntPtr hDevInfo;

            Guid gGuid = GUID_ZENLAVIO;
#pragma warning restore 219,168
            var DevIntfcData = new Win32.SP_DEVICE_INTERFACE_DATA();
            /* variable with information about Interface Class */
            DevIntfcData.cbSize = (uint)Marshal.SizeOf(DevIntfcData);
            /* request all interfaces associated with class GUID and are currently connected (present)*/
            hDevInfo = Win32.SetupDiGetClassDevs(ref gGuid, IntPtr.Zero, IntPtr.Zero, Win32.DIGCF.DIGCF_DEVICEINTERFACE | Win32.DIGCF.DIGCF_PRESENT);
            var nDevIndex = 0U;
            // The loop ends when the enumeration call returns false, which happens once the index
            // passes the last present interface.
            while (Win32.SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref gGuid, nDevIndex, ref DevIntfcData))
            {
                // The index is advanced before the detail calls, so an entry whose details fail is
                // skipped rather than retried.
                nDevIndex++;
                /* int DevIntfcData = 0x18 bytes, DevIntfcDetailData = 5 bytes
                  * used first call to get required buffer length
				 */
                uint nRequiredSize = 0;

                // This first call passes no buffer; it is made only to get the required size in
                // nRequiredSize.
                Win32.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref DevIntfcData, IntPtr.Zero, 0, out nRequiredSize, IntPtr.Zero);


                // SetupAPI requires cbSize to be the size of the fixed part of the detail struct.
                // The ternary binds after the addition, giving 8 on 64-bit and 4 plus the
                // character size on 32-bit, for example 4 + 2 = 6.
                var deviceDetail = new Win32.SP_DEVICE_INTERFACE_DETAIL_DATA
                                       {
                                           cbSize = (uint)(IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize)
                                       };

                var detailSize = nRequiredSize;
                var fSuccess = Win32.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref DevIntfcData, ref deviceDetail, detailSize, out nRequiredSize, IntPtr.Zero);
                if (fSuccess)
                {
                    var path = new string(deviceDetail.DevicePath);
                    // The fixed character buffer is cut at its first NUL so only the path text
                    // remains.
                    path = path.Substring(0, path.IndexOf('\0'));
                    var len = path.Length;
                    var dest = new char[len];
                    path.CopyTo(0, dest, 0, len);
                    path = new string(dest);

                    devices.Add(path);
                }
            }// while

            // Frees the device info set from SetupDiGetClassDevs once every interface has been
            // read.
            Win32.SetupDiDestroyDeviceInfoList(hDevInfo);
            return devices;
        }
        private ZenlaVioDeviceFoundEventHandler found;

        public event ZenlaVioDeviceFoundEventHandler ZenlaVioDeviceFound
        {
            add { this.found += value; }
            remove { this.found -= value; }
        }

        /// <summary>
        /// Builds a filter for one device interface class and copies it into memory from
        /// AllocHGlobal. The caller becomes the owner of the returned buffer.
        /// </summary>
        internal static IntPtr CreateDevBroadcastDeviceInterface()
        {
            var devBroadcastDeviceInterface = new Win32.DEV_BROADCAST_DEVICEINTERFACE();


            var size = Marshal.SizeOf(devBroadcastDeviceInterface);
            devBroadcastDeviceInterface.dbcc_size = size;
            // 5 is the Win32 DBT_DEVTYP_DEVICEINTERFACE type, the same type GetDeviceName checks
            // for.
            devBroadcastDeviceInterface.dbcc_devicetype = 5;
            devBroadcastDeviceInterface.dbcc_reserved = 0;
            devBroadcastDeviceInterface.dbcc_classguid = GUID_ZENLAVIO;
            devBroadcastDeviceInterface.dbcc_name = null;

            IntPtr devBroadcastDeviceInterfaceBuffer = new IntPtr();
            devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            return devBroadcastDeviceInterfaceBuffer;
        }

        /// <summary>
        /// This handles the registration against a window handle so if
        /// the Window has messages added to it, any pnp device changed messages
        /// will be delivered to the relevant Window Procedure
        /// </summary>
        /// <param name="hWnd">The window handle (HWND Pointer) from the window the messages will be delivered to</param>
        public void RegisterHWndNotifications(IntPtr hWnd)
        {
            IntPtr devBroadcastDeviceInterfaceBuffer = CreateDevBroadcastDeviceInterface();
            Win32.RegisterDeviceNotification(hWnd, devBroadcastDeviceInterfaceBuffer, Win32.DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        public void Handle_WM_DEVICECHANGE(IntPtr wParam, IntPtr lParam)
        {
            // For WM_DEVICECHANGE, wParam holds the event type and lParam points to the broadcast
            // data.
            HandleDeviceNotification(wParam.ToInt32(), lParam);
        }

        private static string GetDeviceName(IntPtr eventData)
        {
            var broadcastHdr = (Win32.DEV_BROADCAST_HDR)Marshal.PtrToStructure(eventData, typeof(Win32.DEV_BROADCAST_HDR));
            // The common header is read first because only device-interface broadcasts have the
            // longer layout read next. Any other type yields null.
            if (broadcastHdr.dbcc_devicetype == Win32.DBT.DEVTYP_DEVICEINTERFACE)
            {
                var p = (Win32.DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(eventData, typeof(Win32.DEV_BROADCAST_DEVICEINTERFACE));
                var name = new string(p.dbcc_name);
                name = name.Substring(0, name.IndexOf('\0'));

                return name;
            }
            else
            {
                return null;
            }
        }

        private void LogDeviceNotification(int eventType, IntPtr eventData)
        {
            switch (eventType)
            {
                case Win32.DBT.DEVICEARRIVAL:
                    string newName = GetDeviceName(eventData);
                    Console.WriteLine(String.Format("{0} Device {1} arrived", DateTime.Now, newName));
                    break;

                case Win32.DBT.DEVICEREMOVECOMPLETE:
                    string removedName = GetDeviceName(eventData);
                    Console.WriteLine(String.Format("{0} Device {1} removed", DateTime.Now, removedName));
                    break;
            }
        }

        [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1126:PrefixLocalCallsWithThis")]
        public void HandleDeviceNotification(int eventType, IntPtr eventData)
        {
            LogDeviceNotification(eventType, eventData);
            switch (eventType)
            {
                case Win32.DBT.DEVICEARRIVAL:
                case Win32.DBT.DEVICEREMOVECOMPLETE:
                // DEVNODES_CHANGED carries no device data, so all three events rescan everything
                // instead of using the name in the notification.
                case Win32.DBT.DEVNODES_CHANGED:
                    RefreshDeviceList();
                    break;
            }
        }

        [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1126:PrefixLocalCallsWithThis")]
        public void RefreshDeviceList()
        {
            var foundDevices = FindDevices();

            // Removals are collected and applied after the loop, because removing from
            // ManagedDevices while iterating over it would throw.
            var devicesToRemove = new List<ZenlaVioDeviceInfo>();
            foreach (var info in this.ManagedDevices)
            {
                var path = info.DevicePath;
                string matching=null;
                foreach (var found in foundDevices)
                {
                    // Paths match ignoring case. Each matched path is taken out of foundDevices,
                    // so whatever is left afterwards is new. For example, managed {A, B} and found
                    // {a, C}: A matches a, B goes to the removal list, and C is reported as found.
                    if (String.Compare(found,path, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        matching = found;
                        break;
                    }
                }

                if (matching != null)
                {
                    foundDevices.Remove(matching);
                }
                else
                {
                    devicesToRemove.Add(info);
                }
            }

            // New devices are reported before vanished ones are removed.
            foreach (var newDevice in foundDevices)
            {
                OnDeviceFound(newDevice);
            }

            foreach (var toRemove in devicesToRemove)
            {
                // OnDeviceRemoved may raise DeviceRemoved, whose handler already removes the
                // entry. The Remove that follows then finds nothing to remove and does nothing.
                toRemove.OnDeviceRemoved();
                managedDevices.Remove(toRemove);
            }
        }

        private void OnDeviceFound(string name)
        {

            Console.WriteLine("{0} OnDeviceFound {1}", DateTime.Now, name);

            var handler = found;

            // A device info is created and tracked only while someone is subscribed. With no
            // subscriber, the same path is treated as new again on the next refresh.
            if (handler != null)
            {
                var deviceInfo = new ZenlaVioDeviceInfo(name);
                this.ManagedDevices.Add(deviceInfo);
                // Subscribing here drops the entry from the list when it is closed or removed. A
                // closed reader that is still plugged in is therefore reported as found again at
                // the next refresh.
                deviceInfo.DeviceClosed += DeviceClosedOrRemovedEventHandler;
                deviceInfo.DeviceRemoved += DeviceClosedOrRemovedEventHandler;

                handler(deviceInfo);
            }
        }

        private void DeviceClosedOrRemovedEventHandler(ZenlaVioDeviceInfo deviceInfo)
        {
            this.managedDevices.Remove(deviceInfo);
        }

        /// <summary>
        /// Looks a device up by exact path match and does nothing if no entry matches.
        /// </summary>
        private void OnDeviceRemoved(string name)
        {
            ZenlaVioDeviceInfo toRemove = null;
            foreach (var deviceInfo in this.ManagedDevices)
            {
                if (deviceInfo.DevicePath == name)
                {
                    toRemove = deviceInfo;
                    break;
                }
            }

            if (toRemove == null) return;

            toRemove.OnDeviceRemoved();

            ManagedDevices.Remove(toRemove);
        }

        /// <summary>
        /// Receives device notifications through a Windows service's control handler instead of a
        /// window. Start must run before any control event, because it sets deviceEventHandle.
        /// </summary>
        internal class ServiceNotificationManager
        {
            public delegate void ServiceStopEventHandler();

            private readonly string serviceName;
            private readonly IntPtr serviceHandle;

            private readonly ZenlaVioDeviceManager deviceManager;
            private IntPtr deviceEventHandle;
            private Win32.ServiceControlHandlerEx myCallback;

            public event ServiceStopEventHandler ServiceStop;

            public void Start()
            {
                // The delegate is kept in a field so it stays reachable while native code holds
                // the callback; otherwise the garbage collector could reclaim it.
                myCallback = ServiceControlHandler;
                Win32.RegisterServiceCtrlHandlerEx(serviceName, myCallback, IntPtr.Zero);
                IntPtr buffer = CreateDevBroadcastDeviceInterface();
                deviceEventHandle = Win32.RegisterDeviceNotification(serviceHandle, buffer, Win32.DEVICE_NOTIFY_SERVICE_HANDLE);
            }

            public ServiceNotificationManager(string serviceName, IntPtr serviceHandle, ZenlaVioDeviceManager deviceManager)
            {
                this.serviceName = serviceName;
                this.serviceHandle = serviceHandle;
                this.deviceManager = deviceManager;
            }

            private void Stop()
            {
                if (ServiceStop != null)
                {
                    ServiceStop();
                }
            }

            /// <summary>
            /// STOP and SHUTDOWN unregister the device notification before raising ServiceStop.
            /// DEVICEEVENT is passed on to the device manager. Returning 0 reports success to the
            /// service control manager for every control code.
            /// </summary>
            private int ServiceControlHandler(int control, int eventType, IntPtr eventData, IntPtr context)
            {
                switch (control)
                {
                    case Win32.Control.STOP:
                    case Win32.Control.SHUTDOWN:
                        Win32.UnregisterDeviceNotification(deviceEventHandle);
                        Stop();
                        break;
                    case Win32.Control.DEVICEEVENT:
                        deviceManager.HandleDeviceNotification(eventType, eventData);
                        break;
                }
                return 0;
            }
        }
    }
}
