namespace IxteLor.IDReader.Public
{
    using System;

    /// <summary>
    /// Event arguments for a found ID Reader; the way to open a connection to it.
    /// </summary>
    public class IDReaderFoundEventArgs : EventArgs
    {
        private readonly ZenlaVioDeviceInfo deviceInfo;
        private readonly IDReaderDeviceProvider devProvider;

        internal IDReaderFoundEventArgs(ZenlaVioDeviceInfo deviceInfo, IDReaderDeviceProvider devProvider)
        {
            this.deviceInfo = deviceInfo;
            this.devProvider = devProvider;
        }

        /// <summary>
        /// Opens a connection to the found ID Reader, with decoding enabled as
        /// <see cref="IDReaderConnection.DecodeEnable"/> describes. Returns null if the found
        /// device is not an ID Reader.
        /// </summary>
        public IDReaderConnection Open()
        {
            IDReaderDeviceBase device = this.devProvider.TryCreate(this.deviceInfo);
            if (device == null)
            {
                return null;
            }

            var connection = new IDReaderConnection(device);
            connection.DecodeEnable = true;
            return connection;
        }
    }
}
