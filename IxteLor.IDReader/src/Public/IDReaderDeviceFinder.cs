namespace IxteLor.IDReader.Public
{
    using System;

    /// <summary>
    /// Finds and notifies of new ID Reader devices and removes them from list when removed.
    /// </summary>
    public class IDReaderDeviceFinder
    {
        private readonly ZenlaVioDeviceManager devManager = new ZenlaVioDeviceManager();

        private readonly IDReaderDeviceProvider devProvider = new IDReaderDeviceProvider();

        /// <summary>
        /// Initializes a new instance of the <see cref="IDReaderDeviceFinder"/> class. 
        /// </summary>
        public IDReaderDeviceFinder()
        {
            // Found is raised from inside devManager callbacks, which fire during Search or during
            // WM_DEVICECHANGE handling.
            this.devManager.ZenlaVioDeviceFound += this.DevManagerZenlaVioDeviceFound;
        }

        private void DevManagerZenlaVioDeviceFound(ZenlaVioDeviceInfo deviceInfo)
        {
            // Copy the delegate before the null test so a handler removed on another thread
            // between test and call cannot cause a null call.
            var handler = this.Found;
            if (handler == null)
            {
                return; // no event handler connected.
            }

            handler(this, new IDReaderFoundEventArgs(deviceInfo, this.devProvider));
        }

        /// <summary>
        /// Triggers a search for currently available ID Reader Devices. The Found 
        /// event communicates each new ID Reader. 
        /// </summary>
        public void Search()
        {
            // Only devices not already tracked raise Found; a reader already reported is not
            // reported again.
            this.devManager.RefreshDeviceList();
        }

        /// <summary>
        /// Event triggers as new ID Reader devices are found when calling Search.
        /// The event handler is called with IDReaderFoundEventArgs.
        /// </summary>
        public event EventHandler<IDReaderFoundEventArgs> Found;

        /// <summary>
        /// Registers form to be notifed about USB 
        /// </summary>
        public void RegisterHWndNotifications(IntPtr hWnd)
        {
            // Must be called with a valid window handle before Handle_WM_DEVICECHANGE receives any
            // plug or unplug messages.
            this.devManager.RegisterHWndNotifications(hWnd);
        }

        /// <summary>
        /// Pass on the wParam and lParam of each WM_DEVICECHANGE message the registered window
        /// receives.
        /// </summary>
        public void Handle_WM_DEVICECHANGE(IntPtr wParam, IntPtr lParam)
        {
            this.devManager.Handle_WM_DEVICECHANGE(wParam, lParam);
        }
    }
}
