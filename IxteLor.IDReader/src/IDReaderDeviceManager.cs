/*
 * Tracks the reader devices found by the ZenlaVio device manager and tells subscribers when they
 * appear and disappear. On each discovery a preview handler may supply a device or cancel the
 * opening; otherwise the provider tries to build one, and any device built is listed and
 * announced. Remove or close notifications find the listed device by path, drop it and announce
 * it. Init must be given a window handle to register notifications, and the owner forwards
 * WM_DEVICECHANGE messages through Handle_WM_DEVICECHANGE.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace IxteLor.IDReader {
    internal class IDReaderDeviceManager {
        private bool closed;
        private readonly IList<IDReaderDeviceBase> devices = new List<IDReaderDeviceBase>();
        private readonly IDReaderDeviceProvider deviceProvider = new IDReaderDeviceProvider();
        private readonly ZenlaVioDeviceManager zenlavioDeviceManager = new ZenlaVioDeviceManager();

        private static readonly ILog log = LogManager.GetLogger(typeof(IDReaderDeviceManager));

        public IDReaderDeviceManager() {
            // Subscribed in the constructor, so discoveries reported during Init's
            // RefreshDeviceList are already handled.
            zenlavioDeviceManager.ZenlaVioDeviceFound += OnZenlaVioDeviceFound;
        }

        public void Init(IntPtr hwndHandle) {
            zenlavioDeviceManager.RegisterHWndNotifications(hwndHandle);
            zenlavioDeviceManager.RefreshDeviceList();
        }

        private void OnZenlaVioDeviceFound(ZenlaVioDeviceInfo deviceInfo) {
            IDReaderDeviceBase result = null;
            {
                // Copying the delegate to a local keeps a handler removed between the null check
                // and the call from causing a null dereference.
                var tmpHandler = ZenlaVioDeviceFoundPreview;
                if (tmpHandler != null) {
                    bool cancelOpening = false;
                    // The preview can return a device to use in place of the provider's, or set
                    // cancelOpening to ignore this device entirely.
                    result = tmpHandler(deviceInfo, ref cancelOpening);
                    if (cancelOpening) {
                        return;
                    }
                }
            }

            if (null == result) {
                result = deviceProvider.TryCreate(deviceInfo);
            }
            // A null from the provider means no device type accepts this info, and the
            // notification is dropped silently.
            if (null == result) {
                return;
            }
            Devices.Add(result);

            // Both events go to one handler, so a device that is first closed and then removed is
            // handled once, and the second call finds no match.
            result.DeviceInfo.DeviceRemoved += OnZenlaVioDeviceClosedOrDisconnected;
            result.DeviceInfo.DeviceClosed += OnZenlaVioDeviceClosedOrDisconnected;
            {
                var tmpHandler = IDReaderDeviceFound;
                if (tmpHandler != null) {
                    tmpHandler(result);
                }
            }
        }

        private void OnZenlaVioDeviceClosedOrDisconnected(ZenlaVioDeviceInfo deviceInfo) {
            // Set by Close, so notifications raised during or after shutdown leave the list
            // untouched.
            if (closed) {
                return;
            }
            IDReaderDeviceBase device = null;
            foreach (IDReaderDeviceBase current in Devices) {
                // Matching is by DevicePath, and only the first match is removed.
                if (current.DeviceInfo.DevicePath.Equals(deviceInfo.DevicePath)) {
                    device = current;
                    break;
                }
            }
            if (null == device) {
                return;
            }
            Devices.Remove(device);
            
            var tmpHandler = IDReaderDeviceClosedOrDisconnected;
            if (tmpHandler != null) {
                tmpHandler(device);
            }
        }

        public event ZenlaVioDeviceFoundPreviewHandler ZenlaVioDeviceFoundPreview;
        public event IDReaderDeviceFoundHandler IDReaderDeviceFound;
        public event IDReaderDeviceClosedOrDisconnectedHandler IDReaderDeviceClosedOrDisconnected;

        public void Close() {
            // Indicate we are closing before calling Dispose so we prevent OnZenlaVioDeviceClosedOrDisconnected
            // from taking effect.
            // ZenlaVio window may not properly prevent the message from being delivered before UnregisterHWndNotifications
            // completes which is called by Close(). It is better to ignore the notification instead of deadlocked.
            closed = true;
            // If disposing raises a close notification, the handler returns early, so the list is
            // not changed while it is being enumerated; the list is not cleared afterward.
            foreach (var deviceBase in devices) {
                try {
                    deviceBase.Dispose();
                } catch (Exception ex) {
                    // A failing device is logged and the loop goes on, so one bad device does not
                    // stop the others from being disposed.
                    log.Error("Exception disposing device", ex);
                }
            }
        }
        
        public IList<IDReaderDeviceBase> Devices {
            get {
                return devices;
            }
        }

        public void Handle_WM_DEVICECHANGE(IntPtr wParam, IntPtr lParam) {
            zenlavioDeviceManager.Handle_WM_DEVICECHANGE(wParam, lParam);
        }

        public ZenlaVioDeviceManager ZenlaVioDeviceManager
        {
            get
            {
                return zenlavioDeviceManager;
            }
        }
    }
}
