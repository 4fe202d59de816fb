/*
 * Shared base for the V1 and V2 readers, which have a single RFID channel and one strobe set. It
 * owns the convolution flag register and two groups of select, sense and norm registers, one group
 * per strobe-set mask. It writes a strobe set's masks to those registers with convolution switched
 * off around the writes. Strobe sets can be recalled from, or stored to, the device's user record
 * through unmanaged buffers. Subclasses supply channel selection and assign the read-only strobe
 * views, and reads reach subscribers through OnRead.
 */
namespace IxteLor.IDReader
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using IxteLor.RFID;
    using IxteLor.USB;

    #endregion

    internal abstract class IDReaderDeviceV1Base : IDReaderDeviceBase
    {
        #region methods

        /// <summary>
        /// Called by SetActiveStrobeSet with 0, after convolution is turned off and before the
        /// masks are written.
        /// </summary>
        protected abstract void SetChannel(UInt32 channel);

        #endregion

        #region fields

        /// <summary>
        /// One slot each, matching the single channel, so channelPosNegId must be 0. Each slot is
        /// null until a set is made active or recalled.
        /// </summary>
        protected readonly IList<StrobeSet> activeStrobes = new StrobeSet[1];
        protected readonly IList<StrobeSet> storedStrobes = new StrobeSet[1];
        protected IList<StrobeSet> readonlyActiveStrobes;
        protected IList<StrobeSet> readonlyStoredStrobes;

        // writes
        protected readonly CsrWriteRegInitFlags csrWriteRegInitFlags = new CsrWriteRegInitFlags(0);
        protected readonly CsrWriteRegSelect0 csrWriteRegSelect0 = new CsrWriteRegSelect0(4);
        protected readonly CsrWriteRegSense0 csrWriteRegSense0 = new CsrWriteRegSense0(5);
        protected readonly CsrWriteRegNorm0 csrWriteRegNorm0 = new CsrWriteRegNorm0(6);
        protected readonly CsrWriteRegSelect1 csrWriteRegSelect1 = new CsrWriteRegSelect1(20);
        protected readonly CsrWriteRegSense1 csrWriteRegSense1 = new CsrWriteRegSense1(21);
        protected readonly CsrWriteRegNorm1 csrWriteRegNorm1 = new CsrWriteRegNorm1(22);

        #endregion

        #region constructor

        internal IDReaderDeviceV1Base(IDReaderFX2Interface devInterface)
            : base(devInterface)
        {
            InitWriteRegister(csrWriteRegInitFlags);
            InitWriteRegister(csrWriteRegSelect0);
            InitWriteRegister(csrWriteRegSense0);
            InitWriteRegister(csrWriteRegNorm0);
            InitWriteRegister(csrWriteRegSelect1);
            InitWriteRegister(csrWriteRegSense1);
            InitWriteRegister(csrWriteRegNorm1);
        }

        #endregion

        #region properties

        public override IList<StrobeSet> ActiveStrobes
        {
            get { return readonlyActiveStrobes; }
        }

        public override IList<StrobeSet> StoredStrobes
        {
            get { return readonlyStoredStrobes; }
        }

        public override UInt32 NumRFIDChannels
        {
            get { return 1; }
        }

        public override Boolean DualSided
        {
            get { return false; }
        }

        internal CsrWriteRegInitFlags CsrWriteRegInitFlags
        {
            get { return csrWriteRegInitFlags; }
        }

        internal CsrWriteRegSelect0 CsrWriteRegSelect0
        {
            get { return csrWriteRegSelect0; }
        }

        internal CsrWriteRegSense0 CsrWriteRegSense0
        {
            get { return csrWriteRegSense0; }
        }

        internal CsrWriteRegNorm0 CsrWriteRegNorm0
        {
            get { return csrWriteRegNorm0; }
        }

        internal CsrWriteRegSelect1 CsrWriteRegSelect1
        {
            get { return csrWriteRegSelect1; }
        }

        internal CsrWriteRegSense1 CsrWriteRegSense1
        {
            get { return csrWriteRegSense1; }
        }

        internal CsrWriteRegNorm1 CsrWriteRegNorm1
        {
            get { return csrWriteRegNorm1; }
        }

        #endregion

        #region strobes

        /// <summary>
        /// The null check comes before the range check, so a null set with id 1 reports strobeSet.
        /// The set is recorded as active before any register write.
        /// </summary>
        public override void SetActiveStrobeSet(UInt32 channelPosNegId, StrobeSet strobeSet)
        {
            if (strobeSet == null)
            {
                throw new ArgumentNullException("strobeSet");
            }

            if (channelPosNegId > 0)
            {
                const String msg = "Must be equal to 0";
                throw new ArgumentOutOfRangeException("channelPosNegId", channelPosNegId, msg);
            }
            this.activeStrobes[0] = strobeSet;

            // Convolution stays off while the six mask registers change, and is turned back on
            // only after all of them are written.
            this.SetDecodeOff();
            this.SetChannel(0);
            StrobeMask mask = strobeSet.MaskZero;
            this.CsrWriteRegSelect0.Write(mask.Select);
            this.CsrWriteRegSense0.Write(mask.Sense);
            this.CsrWriteRegNorm0.Write(mask.Norm);

            mask = strobeSet.MaskOne;
            this.CsrWriteRegSelect1.Write(mask.Select);
            this.CsrWriteRegSense1.Write(mask.Sense);
            this.CsrWriteRegNorm1.Write(mask.Norm);

            this.csrWriteRegInitFlags.EnableConvolution = true;
            this.csrWriteRegInitFlags.Write();
        }

        /// <summary>
        /// Reads the stored record into a 24-byte unmanaged buffer, converts it to the native
        /// struct and frees the buffer. The result becomes both the stored and the active set,
        /// which also writes its masks and enables convolution.
        /// </summary>
        public override unsafe void RecallStrobes()
        {
            var nsize = Marshal.SizeOf(typeof (StrobeSet.NativeStrobeSet));
            IntPtr unmanagedStrobes = Marshal.AllocHGlobal(24);
            this.FX2Interface.GetUserRecord(STROBE1_USER_OFFSET, STROBE1_USER_OFFSET, (Byte*) unmanagedStrobes.ToPointer());
            var strobes = (StrobeSet.NativeStrobeSet) Marshal.PtrToStructure(unmanagedStrobes,
                                                                             typeof (StrobeSet.NativeStrobeSet));
            Marshal.FreeHGlobal(unmanagedStrobes);
            var activeStrobeSet = new StrobeSet(strobes);
            this.storedStrobes[0] = activeStrobeSet;
            this.SetActiveStrobeSet(0, activeStrobeSet);
        }

        /// <summary>
        /// Before any set is made active the slot holds null, and reading NativeData then throws.
        /// The stored copy is updated before the device write.
        /// </summary>
        public override unsafe void StoreActiveStrobeSet(UInt32 channelPosNegId)
        {
            if (channelPosNegId > 0)
            {
                throw new ArgumentOutOfRangeException("channelPosNegId", channelPosNegId, "Must be equal to 0");
            }
            StrobeSet strobeSet = this.activeStrobes[0];
            this.storedStrobes[0] = strobeSet;

            Int32 nsize = Marshal.SizeOf(typeof (StrobeSet.NativeStrobeSet));
            var unmanagedStrobes = Marshal.AllocHGlobal(24);
            Marshal.StructureToPtr(strobeSet.NativeData, unmanagedStrobes, true);
            this.FX2Interface.PutUserRecord(STROBE1_USER_OFFSET, STROBE1_USER_OFFSET, (Byte*) unmanagedStrobes.ToPointer());
            Marshal.FreeHGlobal(unmanagedStrobes);
        }

        private void SetDecodeOff()
        {
            this.csrWriteRegInitFlags.EnableConvolution = false;
            this.csrWriteRegInitFlags.Write();
        }

        internal const UInt32 STROBE1_USER_OFFSET = 24;
        internal const UInt32 STROBE2_USER_OFFSET = 48;

        #endregion

        #region events

        /// <summary>
        /// Backing delegate for MTIDRead, changed only through the lock-free accessors below.
        /// </summary>
        private IDReadEventHandler mtidRead;

        public override event IDReadEventHandler MTIDRead
        {
            add
            {
                IDReadEventHandler comparand, eventHandler = this.mtidRead;
                do
                {
                    comparand = eventHandler;
                    var combination = (IDReadEventHandler) Delegate.Combine(comparand, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.mtidRead, combination, comparand);
                }
                while ((Object) eventHandler != (Object) comparand);
            }
            remove
            {
                IDReadEventHandler comparand, eventHandler = this.mtidRead;
                do
                {
                    comparand = eventHandler;
                    var removal = (IDReadEventHandler) Delegate.Remove(comparand, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.mtidRead, removal, comparand);
                }
                while ((Object) eventHandler != (Object) comparand);
            }
        }

        /// <summary>
        /// Takes a snapshot of the delegate so a concurrent unsubscribe cannot null it between the
        /// check and the call. Handlers run on the calling thread.
        /// </summary>
        internal void OnRead(PChipRead read)
        {
            IDReadEventHandler handler = this.mtidRead;
            if (handler != null)
            {
                handler(this, read);
            }
        }

        #endregion
    }
}
