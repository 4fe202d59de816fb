namespace IxteLor.IDReader
{
    using System;
    using System.Runtime.Serialization;

    using log4net;

    using IxteLor.IDReader.IDReaderV3;
    using IxteLor.Contracts;
    using IxteLor.USB;
    using IxteLor.ZenlaVio;
    
    /// <summary>
    /// Responsible for creating <see cref="IDReaderDeviceBase"/> instances.
    /// </summary>
    internal class IDReaderDeviceProvider
    {
        /// <summary>
        /// The log.
        /// </summary>
        private static ILog log = LogManager.GetLogger(typeof(IDReaderDeviceProvider));

        /// <summary>
        /// Try to create a Client Compatible device.
        /// </summary>
        /// <param name="devFeat">
        /// The <see cref="DeviceFeaturesReadRegister"/> instance.
        /// </param>
        /// <param name="fx2Interface">
        /// The FX2 Interface for data transport.
        /// </param>
        /// <returns>
        /// The <see cref="IDReaderDeviceBase"/>.
        /// </returns>
        /// <exception cref="IDReaderClientNotFoundException">
        /// Thrown when not supported client device is detected.
        /// </exception>
        private static IDReaderDeviceBase TryCreateClientCompatibleDevice(DeviceFeaturesReadRegister devFeat, IDReaderFX2Interface fx2Interface)
        {           
            // FPGA Test Build
            if ((devFeat.MajorVersion == 0 && devFeat.MinorVersion == 3) || devFeat.MajorVersion == 3)
            {
                // Only FPGA images with minor version below 3 are rejected, and only when
                // HardwareConfig is 1 or higher.
                if (devFeat.HardwareConfig >= 1 && devFeat.MinorVersion < 3)
                {
                    string exceptionText = string.Format(
                        "A wand with HardwareConfig {0} and FPGA image {1}.{2} has been connected and cannot be used safely.", 
                        devFeat.HardwareConfig, devFeat.MajorVersion, devFeat.MinorVersion);
                    // The message is logged before throwing because TryCreate may swallow this
                    // exception.
                    log.Error(exceptionText);
                    throw new IDReaderClientNotFoundException(exceptionText);
                }

                // Major version 3, or test build 0.3, gets the V3 device.
                return new IDReaderV3.IDReaderDeviceV3(fx2Interface);
            }

            // Any other version is not a client compatible device.
            throw new IDReaderClientNotFoundException();
        }

        /// <summary>
        /// Try to create a <see cref="IDReaderDeviceBase"/> instance for a given <see cref="ZenlaVioDeviceInfo"/>.
        /// </summary>
        /// <param name="deviceInfo">
        /// The <see cref="ZenlaVioDeviceInfo"/>.
        /// </param>
        /// <returns>
        /// The <see cref="IDReaderDeviceBase"/>.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when devices info is null.
        /// </exception>
        public IDReaderDeviceBase TryCreate(ZenlaVioDeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                // A null device info is rejected rather than treated as an unsupported device.
                throw new ArgumentNullException("deviceInfo");
            }

            // check if device is supported
            if (deviceInfo.VendorID == 26214 && deviceInfo.ProductID == 29041)
            {
                // get the firmware version
                UsbDeviceInfoExtensions.GetFirmwareVersion(deviceInfo);

                // create FX2 interface
                var fx2Interface = new IDReaderFX2Interface(deviceInfo);

                // NOP reset FX2 command to clear buffers
                fx2Interface.IOP_READ_REG.Execute((byte)15);

                // unlock windows client FPGA for feature device check
                fx2Interface.IOP_WRITE_REG.Execute((byte)39, 23531234u);

                // get device features
                var devFeat = new DeviceFeaturesReadRegister();
                // The features register is read only after the unlock write, so DeviceUnlocked
                // reflects that unlock.
                fx2Interface.IOP_READ_REG.Execute(devFeat);

                // check for direct Windows client connection
                if (devFeat.DeviceUnlocked)
                {
                    // Any failure here, including a rejected FPGA image, falls back to the V2
                    // device instead of propagating.
                    try
                    {
                        return TryCreateClientCompatibleDevice(devFeat, fx2Interface);
                    }
                    catch (Exception)
                    {
                    }

                    // default backward compatible device
                    return new IDReaderDeviceV2(fx2Interface);
                }

                // unlock industrial scan engine FPGA for feature device check
                fx2Interface.IOP_WRITE_REG.Execute((byte)39, 3618949678u);
                // The same register object is read again after the second unlock value,
                // overwriting the first result.
                fx2Interface.IOP_READ_REG.Execute(devFeat);

                // check for direct ISE connection
                if (devFeat.DeviceUnlocked)
                {
                    // Unlike the first path, a failure here is not caught and reaches the caller.
                    return TryCreateClientCompatibleDevice(devFeat, fx2Interface);
                }

                // default backward compatible device
                return new IDReaderDeviceV1(fx2Interface);
            }

            // Devices with other vendor or product IDs give null, not an exception.
            return null;
        }

        /// <summary>
        /// The try restart.
        /// </summary>
        /// <returns>
        /// The <see cref="IDReaderDeviceBase"/>.
        /// </returns>
        /// <exception cref="NotSupportedException"/>
        public IDReaderDeviceBase TryRestart(ZenlaVioControlPipe controlPipe)
        {
            // Restart is not supported; every call throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// The IDReader client not found exception.
        /// </summary>
        [Serializable]
        internal class IDReaderClientNotFoundException : Exception
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="IDReaderClientNotFoundException"/> class.
            /// </summary>
            public IDReaderClientNotFoundException()
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="IDReaderClientNotFoundException"/> class.
            /// </summary>
            /// <param name="message">
            /// The message.
            /// </param>
            public IDReaderClientNotFoundException(string message)
                : base(message)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="IDReaderClientNotFoundException"/> class.
            /// </summary>
            /// <param name="message">
            /// The message.
            /// </param>
            /// <param name="innerException">
            /// The inner exception.
            /// </param>
            public IDReaderClientNotFoundException(string message, Exception innerException)
                : base(message, innerException)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="IDReaderClientNotFoundException"/> class.
            /// </summary>
            /// <param name="info">
            /// The info.
            /// </param>
            /// <param name="context">
            /// The context.
            /// </param>
            protected IDReaderClientNotFoundException([NotNull] SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }
        }
    }
}
