/*
 * Serves as the base for reader devices: it wraps an FX2 interface and keeps separate lists of
 * FPGA read and write registers, each index unique within its list. Registers are wired to the
 * interface's register operations as they are added. The constructor opens an input pipe when the
 * control pipe reports an IN pipe for endpoint 6, and the device disposes itself when the
 * underlying device is closed or removed. Events swap delegates without locks. Subclasses supply
 * laser, strobe, capture and decode behaviour.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxteLor.ZenlaVio;
using IxteLor.RFID;
using IxteLor.RFID.Capture;
using IxteLor.USB;


namespace IxteLor.IDReader
{
	internal abstract class IDReaderDeviceBase : IIDReaderDevice, IDisposable
	{
		#region Internals

		internal const byte UTR_RREG_BASE = 0x08;
        public const int UTR_RREG_VERSION = 15;

        /// <summary>
        /// These lists can be changed only inside the class, through AddRegister, which enforces
        /// unique indexes; outside callers see them through the read-only wrappers built in the
        /// constructor.
        /// </summary>
        readonly IList<FpgaReadRegister> readRegisters = new List<FpgaReadRegister>();
        readonly IList<FpgaWriteRegister> writeRegisters = new List<FpgaWriteRegister>();

		readonly IDReaderFX2Interface devInterface;
		readonly IList<FpgaReadRegister> readonlyReadRegisters;
		readonly IList<FpgaWriteRegister> readonlyWriteRegisters;
		/// <summary>
		/// Stays null when the constructor finds no IN pipe for endpoint 6; Dispose checks for that
		/// case.
		/// </summary>
		protected IMTLinkInputPipe inputPipe;
		readonly VersionReadRegister versionReadRegister = new VersionReadRegister(UTR_RREG_VERSION);
		#region Events
		private CaptureCompletionHandler onCaptureComplete;
		/// <summary>
		/// Lock-free add: it reads the current delegate, builds the combined one, and
		/// CompareExchange installs it only if no other thread changed the field in between,
		/// otherwise it retries. If two threads add at once, the loser's compare fails, so it loops
		/// and combines with the winner's result and neither handler is lost.
		/// </summary>
		public event CaptureCompletionHandler CaptureComplete
		{
			add
			{
				CaptureCompletionHandler oldHandler;
				CaptureCompletionHandler newHandler;
				do
				{
					oldHandler = onCaptureComplete;
					newHandler = (CaptureCompletionHandler)Delegate.Combine(oldHandler, value);
					
				} while (Interlocked.CompareExchange(ref onCaptureComplete, newHandler, oldHandler) != oldHandler);
			}
			// Uses the same retry loop as add, with Delegate.Remove; removing a handler that was
			// never added leaves the list unchanged.
			remove
			{
				CaptureCompletionHandler oldHandler;
				CaptureCompletionHandler newHandler;
				do
				{
					oldHandler = onCaptureComplete;
					newHandler = (CaptureCompletionHandler)Delegate.Remove(oldHandler, value);
					
				} while (Interlocked.CompareExchange(ref onCaptureComplete, newHandler, oldHandler) != oldHandler);
			}
		}
		internal protected void OnCaptureComplete(IADCCapture adcCapture)
		{
			// Copying the field to a local means a concurrent remove that empties the list between
			// the null check and the call cannot cause a NullReferenceException.
			CaptureCompletionHandler handler = onCaptureComplete;
			if (handler != null)
				handler(this, adcCapture);
		}

		public void RestartInputPipe()
		{
			inputPipe.StartReading();
		}

		private CriticalErrorEventHandler onCriticalError;
		protected void OnCriticalError(object sender, CriticalErrorEventArgs args)
		{
			// This takes the same local-copy step as OnCaptureComplete, for the same reason.
			CriticalErrorEventHandler handler = onCriticalError;
			if (handler != null)
				handler(sender, args);
		}

		public event CriticalErrorEventHandler CriticalError
		{
			add
			{
				CriticalErrorEventHandler oldHandler;
				CriticalErrorEventHandler newHandler;
				do
				{
					oldHandler = onCriticalError;
					newHandler = (CriticalErrorEventHandler)Delegate.Combine(oldHandler, value);

				} while (Interlocked.CompareExchange(ref onCriticalError, newHandler, oldHandler) != oldHandler);
			}
			remove
			{
				CriticalErrorEventHandler oldHandler;
				CriticalErrorEventHandler newHandler;
				do
				{
					oldHandler = onCriticalError;
					newHandler = (CriticalErrorEventHandler)Delegate.Remove(oldHandler, value);

				} while (Interlocked.CompareExchange(ref onCriticalError, newHandler, oldHandler) != oldHandler);
			}
		}
		#endregion

		#endregion

		#region Construction

		/// <summary>
		/// The steps run in a fixed order: store the interface, subscribe to close and remove, wrap
		/// the lists, register the version register, then look up the input pipe.
		/// </summary>
		internal IDReaderDeviceBase(IDReaderFX2Interface devInterface)
		{
			this.devInterface = devInterface;
			devInterface.DeviceInfo.DeviceClosed += new ZenlaVioDeviceClosedEventHandler(OnDeviceClosedOrRemoved);
			devInterface.DeviceInfo.DeviceRemoved += new ZenlaVioDeviceRemovedEventHandler(OnDeviceClosedOrRemoved);
            readonlyReadRegisters = new System.Collections.ObjectModel.ReadOnlyCollection<FpgaReadRegister>(readRegisters);
            readonlyWriteRegisters = new System.Collections.ObjectModel.ReadOnlyCollection<FpgaWriteRegister>(writeRegisters);


			// This must come after devInterface is assigned, because InitReadRegister takes the
			// read operation from FX2Interface, which returns that field.
			InitReadRegister(VersionReadRegister);
			ZenlaVioControlPipe controlPipe = devInterface.DeviceInfo.ControlPipe;
			// NO_PIPENUM means the device has no such pipe, and inputPipe is then left null.
			uint pipeNum = controlPipe.GetPipeNum(ENDPOINT_DIR_ENUM.EP_DIR_IN, 6u);
			if (pipeNum != ZenlaVioControlPipe.NO_PIPENUM)
			{
				inputPipe = ZenlaVioInputPipeProvider.Create(devInterface.DeviceInfo.DevicePath, pipeNum);
			}

        }

        /// <summary>
        /// A linear scan rejects a duplicate index within the given list only, so a read register
        /// and a write register may share an index. Adding a second read register with index 15,
        /// for example, throws InvalidOperationException naming the version register.
        /// </summary>
        private void AddRegister<TRegister>(IList<TRegister> registers, TRegister register) where TRegister :FpgaRegisterBase
		{
			if (register == null)
				throw new ArgumentNullException("register");
			byte index = register.Index;
			foreach (TRegister reg in registers)
			{
				if (reg.Index == index)
					throw new InvalidOperationException(string.Format("An register with Index {0} named {1} " +
						"already exists.  Trying to add register named {2}", index, reg.Name, register.Name));
			}
			registers.Add(register);
		}
		protected void InitReadRegister(FpgaReadRegister register)
		{
			if (register == null)
				throw new ArgumentNullException("register");
			// If AddRegister throws, the read operation below is never assigned.
			AddRegister(readRegisters, register);
			register.iopReadReg = FX2Interface.IOP_READ_REG;

		}
		protected void InitWriteRegister(FpgaWriteRegister register)
		{
			if (register == null)
				throw new ArgumentNullException("register");
			// As with read registers, a rejected duplicate never receives the write operation.
			AddRegister(writeRegisters, register);
			register.iopWriteReg = FX2Interface.IOP_WRITE_REG;

		}
		/// <summary>
		/// Runs from the device's closed or removed event, so exceptions from Dispose are swallowed
		/// rather than passed back to whoever raised the event.
		/// </summary>
		private void OnDeviceClosedOrRemoved(ZenlaVioDeviceInfo deviceinfo)
		{
			try
			{
				Dispose();
			}
			catch (Exception)
			{ }
		}
		#endregion
		#region Properties

		public IList<FpgaReadRegister> ReadRegisters
		{
			get { return readonlyReadRegisters; }
		}
		public IList<FpgaWriteRegister> WriteRegisters
		{
			get { return readonlyWriteRegisters; }
		}
		public IDReaderFX2Interface FX2Interface
		{
			get { return devInterface; }
		}
		public ZenlaVioDeviceInfo DeviceInfo
		{
			get
			{
				return devInterface.DeviceInfo;
			}
		}
		#endregion

		#region Destruction
		~IDReaderDeviceBase()
		{
			Dispose();
		}
		/// <summary>
		/// The laser is stopped only while the device is still open, and before the interface is
		/// disposed; the input pipe is disposed last, if one was created.
		/// </summary>
		public virtual void Dispose()
		{
			if (devInterface.DeviceInfo.IsOpen)
				StopLaser();
			devInterface.Dispose();
			if (inputPipe != null)
				inputPipe.Dispose();
		}
		#endregion
		#region IIDReaderDevice Members
		/// <summary>
		/// The base implementation always throws; devices that can power down override it.
		/// </summary>
		public virtual ZenlaVioControlPipe PowerDown()
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// Each call reads the register from the device again before returning its decoded Version
		/// field.
		/// </summary>
		public virtual uint GetFPGAVersion()
		{
            versionReadRegister.Read();
            return versionReadRegister.Version;
        }
        public VersionReadRegister VersionReadRegister
        {
            get { return versionReadRegister; }
        }
		public abstract uint ClientVersion { get; }
		public virtual ulong UnitID
		{
			get { return DeviceInfo.UnitId; }
		}
		#region Laser control

		public abstract ILaser Laser { get; }
		public abstract void StartLaser();

		public abstract void StopLaser();
		protected abstract void SetLaserParameters();

		#region Strobes
		public abstract IList<StrobeSet> ActiveStrobes { get; }
		public abstract IList<StrobeSet> StoredStrobes { get; }
		public abstract uint NumRFIDChannels { get; }
		public abstract bool DualSided { get; }
		public abstract void SetActiveStrobeSet(uint channelPosNegId, StrobeSet strobeSet); 
		public abstract void StoreActiveStrobeSet(uint channelPosNegId);
		public abstract void RecallStrobes();
		#endregion
		#region Decode Enable
		public abstract bool DecodeEnable { get; set; }
		#endregion
		#endregion

		#region MTID Reads

		public abstract event IDReadEventHandler MTIDRead;
		public abstract void SetReadDataInterceptor(ReadDataHandler interceptor);

		#endregion
		#region Captures
		public abstract IList<uint> AvailableCaptureBitDepths { get; }
		public abstract uint GetMaxCaptureLength(uint bitDepth);
		public abstract bool StartCapture(uint bitDepth, uint captureLength);
		public abstract uint GetSingleFrameCaptureLength(uint bitDepth);
		#endregion
		#region Decode Repeat Filter
		public abstract IDecodeRepeatFilter DecodeFilter { get; }
		#endregion
		#endregion
	}
	/// <summary>
	/// Carries the unit ID of the device reporting a critical error.
	/// </summary>
	internal class CriticalErrorEventArgs : EventArgs
	{
		private readonly ulong unitId;
		public CriticalErrorEventArgs(ulong unitId)
		{
			this.unitId = unitId;
		}
		public ulong UnitID
		{
			get { return unitId; }
		}
	}
}
