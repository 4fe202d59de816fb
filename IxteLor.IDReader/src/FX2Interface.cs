/*
 * Keeps a device's control pipe and one FX2IOPManager built on it, and holds a registry of
 * instrument operations keyed by their one-byte operation code. Subclass constructors register
 * operations through InitInstrumentOperation, which binds each one to the shared manager so its
 * commands go out over this device's pipe. The registry is handed out only through a read-only
 * wrapper. Disposing the interface disposes the device info it was given, so the interface owns
 * it.
 */
namespace IxteLor.IDReader
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    using IxteLor.ZenlaVio;

    internal abstract class FX2Interface : IDisposable
    {
        private readonly ZenlaVioDeviceInfo deviceInfo;

        /// <summary>
        /// Wraps instrumentOperations rather than copying it, so operations registered later still
        /// show through, while callers cannot add or remove any.
        /// </summary>
        private readonly IList<FX2InstrumentOperation> readonlyInstrumentOperations;

        private readonly IList<FX2InstrumentOperation> instrumentOperations = new List<FX2InstrumentOperation>();

        private readonly ZenlaVioControlPipe controlPipe;

        private readonly FX2IOPManager m_pApi;

        internal FX2Interface(ZenlaVioDeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException("deviceInfo");
            }

            this.deviceInfo = deviceInfo;
            // Must come before the next line, which reads the pipe back through the ControlPipe
            // property to build the manager; reversed, the manager would get a null pipe.
            this.controlPipe = deviceInfo.ControlPipe;
            this.m_pApi = new FX2IOPManager(this.ControlPipe);
            this.readonlyInstrumentOperations = new ReadOnlyCollection<FX2InstrumentOperation>(this.instrumentOperations);

        }

        public ZenlaVioDeviceInfo DeviceInfo
        {
            get
            {
                return this.deviceInfo;
            }
        }

        internal ZenlaVioControlPipe ControlPipe
        {
            get
            {
                return this.controlPipe;
            }
        }

        internal FX2IOPManager InstrumentOpApi
        {
            get
            {
                return this.m_pApi;
            }
        }

        /// <summary>
        /// Rejects a second operation with an operation code already in use, leaving the registry
        /// unchanged; the manager is attached only once the scan passes, and registration order
        /// sets the order of InstrumentOperations.
        /// </summary>
        protected void InitInstrumentOperation(FX2InstrumentOperation instrumentOperation)
        {
            if (instrumentOperation == null)
            {
                throw new ArgumentNullException("instrumentOperation");
            }

            byte opCode = instrumentOperation.OperationCode;
            foreach (FX2InstrumentOperation operation in this.instrumentOperations)
            {
                if (operation.OperationCode == opCode)
                {
                    throw new InvalidOperationException(
                        string.Format("An FX2InstrumentOperation with OperationCode {0} named {1}" +
                                      "already exists.  Trying to add operation named {2}",
                                      opCode, operation.OperationName,
                                      instrumentOperation.OperationName));
                }
            }

            instrumentOperation.IopManager = this.InstrumentOpApi;
            this.instrumentOperations.Add(instrumentOperation);
        }

        public IList<FX2InstrumentOperation> InstrumentOperations
        {
            get
            {
                return this.readonlyInstrumentOperations;
            }
        }

        public abstract IOP_READ_REG IOP_READ_REG { get; }

        public abstract IOP_WRITE_REG IOP_WRITE_REG { get; }

        /// <summary>
        /// Disposes the device info handed to the constructor; subclasses that override should keep
        /// this call.
        /// </summary>
        public virtual void Dispose()
        {
            this.deviceInfo.Dispose();
        }

        public void SetLogInterceptor(IFX2InstrumentOperationInterceptor interceptor)
        {
            this.InstrumentOpApi.SetLogInterceptor(interceptor);
        }
    }
}
