namespace IxteLor.IDReader.Public
{
    using System;

    using IxteLor.RFID;

    /// <summary>
    /// Event arguments for ID Read events reporting ID Reader unit identifier and whether
    /// we successfully read and interpreted an ID.
    /// </summary>
    public class IDReadEventArgs : EventArgs
    {
        private readonly ulong unitId;
        private readonly IIDRead idRead;

        internal IDReadEventArgs(ulong unitId, IIDRead idRead)
        {
            this.unitId = unitId;
            this.idRead = idRead;
        }

        /// <summary>
        /// Gets the ID Reader Device Unique Identifier.
        /// </summary>
        public ulong UnitID { get { return unitId; } }

        /// <summary>
        /// Gets the value of the ID that was scanned.
        /// </summary>
        public IIDRead IDRead { get { return idRead; } }
    }

    /// <summary>
    /// Event arguments for devices closed or disconnected events.
    /// </summary>
    public class IDReaderClosedOrDisconnectedEventArgs : EventArgs
    {
        private readonly ulong unitId;

        internal IDReaderClosedOrDisconnectedEventArgs(ulong unitId)
        {
            this.unitId = unitId;
        }

        /// <summary>
        /// Gets the ID Reader Device Unique Identifier.
        /// </summary>
        public ulong UnitID { get { return unitId; } }
    }

    /// <summary>
    /// An ID Reader Connection. 
    /// </summary>
    public class IDReaderConnection : IDisposable
    {
        private IDReaderDeviceBase idReaderDevice;

        internal IDReaderConnection(IDReaderDeviceBase idReaderDevice)
        {
            if (idReaderDevice == null) throw new ArgumentNullException("idReaderDevice");

            this.idReaderDevice = idReaderDevice;
            // Subscribes to the device and its info; these handlers stay attached after Close, so
            // events can still reach this connection.
            this.idReaderDevice.MTIDRead += this.IDReaderDeviceMTIDRead;

            this.idReaderDevice.DeviceInfo.DeviceClosed += this.DeviceInfoDeviceClosedOrRemoved;
            this.idReaderDevice.DeviceInfo.DeviceRemoved += this.DeviceInfoDeviceClosedOrRemoved;
        }

        private void DeviceInfoDeviceClosedOrRemoved(ZenlaVioDeviceInfo deviceInfo)
        {
            // Both close and removal map to the same event, so subscribers cannot tell them apart.
            var handler = this.ClosedOrDisconnected;
            if (handler == null)
            {
                return; // no event handler registered
            }

            // The unit ID comes from the device info, as the event may fire after Close has
            // cleared idReaderDevice.
            handler(this, new IDReaderClosedOrDisconnectedEventArgs(deviceInfo.UnitId));
        }

        /// <summary>
        /// receive the ID as interpreted by the device and pass it on
        /// </summary>
        private void IDReaderDeviceMTIDRead(IIDReaderDevice device, IIDRead read)
        {
            var handler = this.IDRead;

            if (handler == null)
            {
                return;  // no event handler registered
            }

            // Runs on whichever thread the device raises MTIDRead on, not necessarily the caller's
            // thread.
            handler(this, new IDReadEventArgs(this.UnitID, read));
        }

        /// <summary>
        /// Gets the unique ID fo this ID Reader device, if provided, 
        /// or zero if this device does not have a unitique ID. 
        /// </summary>
        public ulong UnitID
        {
            get { return this.idReaderDevice.UnitID; }
        }

        /// <summary>
        /// Event triggers when ID Reader has successfully decoded an ID 
        /// mark. The event handler receives the Micro Tag ID of the scanned 
        /// mark in the IDReadEventArgs.
        /// </summary>
        public event EventHandler<IDReadEventArgs> IDRead;

        /// <summary>
        /// Triggered on ID Reader has been disconnected or closed because of
        /// an error or a deliberate call to the Close method.
        /// </summary>
        public event EventHandler<IDReaderClosedOrDisconnectedEventArgs> ClosedOrDisconnected;

        /// <summary>
        /// Starts the ID Reader emitting the laser used for scanning MicroTags.
        /// </summary>
        public void StartLaser()
        {
            // Close sets the device to null, so any start or stop after Close throws here.
            if (this.idReaderDevice == null)
            {
                throw new InvalidOperationException("Cannot start device, because device is not open.");
            }

            this.idReaderDevice.StartLaser();
        }

        /// <summary>
        /// Stops the ID Reader the laser used for scanning MicroTags.
        /// </summary>
        public void StopLaser()
        {
            if (this.idReaderDevice == null)
            {
                throw new InvalidOperationException("Cannot start device, because device is not open.");
            }

            this.idReaderDevice.StopLaser();
        }

        /// <summary>
        /// Gets and sets whether decoding mark ID's is enabled. 
        /// 
        /// Toggling this decode control is faster for turning decode on and off 
        /// than calling StartLaser and StopLaser.
        /// 
        /// Default is true When a Connection is opened. 
        /// </summary>
        public bool DecodeEnable
        {
            // Unlike the laser methods, these accessors do not check for a closed device and fail
            // with a null reference after Close.
            get { return this.idReaderDevice.DecodeEnable; }
            set { this.idReaderDevice.DecodeEnable = value; }
        }

        /// <summary>
        /// Gets the device's repeat decode filter, which prevents the same
        /// number from being decoded twice within a short period of time.
        /// </summary>
        public IDecodeRepeatFilter DecodeRepeatFilter
        {
            get { return this.idReaderDevice.DecodeFilter; }
        }

        /// <summary>
        /// Closes the device so that it is available for other uses and may be garbage collected.
        /// </summary>
        public void Close()
        {
            if (this.idReaderDevice == null)
            {
                return; // Allow multiple calls to Dispose which calls Close.
            }

            // Stopping the laser before dispose leaves the hardware with the laser off when the
            // handle is released; a reader already closed or removed has no laser to stop.
            if (this.idReaderDevice.DeviceInfo.IsOpen)
            {
                this.idReaderDevice.StopLaser();
            }
            this.idReaderDevice.Dispose();
            // Clearing the reference makes later Close and Dispose calls return without doing
            // anything.
            this.idReaderDevice = null;
        }

        public void Dispose()
        {
            this.Close();
        }
    }
}
