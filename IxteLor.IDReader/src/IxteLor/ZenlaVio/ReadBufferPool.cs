/*
 * Manages unmanaged read buffers described by NativeOverlapped blocks. Each ReadBufferDesc owns a
 * native buffer and an overlapped block pointing back to itself. ReadBufferPoolBase keeps a
 * power-of-two ring of descriptor pointers indexed by free-running read and write counters.
 * SingleReaderSingleWriterPool hands descriptors out and takes them back, starting full.
 * SingleReaderSingleWriterQueue passes them along in push order and releases the oldest only once
 * it is marked Completed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxteLor.ZenlaVio
{
    public struct ReadBufferDesc : IDisposable
    {
        public unsafe byte* Buffer;
        public uint ActualLen;
        public uint BufferSize;
        public OverlappedEx OverlapEx;
        public bool Completed;


        /// <summary>
        /// Stores the descriptor's own address in OverlapEx, so code holding only the overlapped
        /// block can get back to its descriptor.
        /// </summary>
        internal unsafe void Init(uint bufferSize, ReadBufferDesc* pReadBufferDesc)
        {
            ActualLen = 0;
            OverlapEx = new OverlappedEx();
            OverlapEx.NativeOverlapped = new NativeOverlapped();
            OverlapEx.PReadBufferDesc = pReadBufferDesc;
            Completed = false;

            // alloc the buffer
            BufferSize = bufferSize;
            Buffer = (byte*) Marshal.AllocHGlobal((int) BufferSize).ToPointer();
        }


        /// <summary>
        /// Nulling Buffer after freeing it makes a repeated Dispose do nothing; only the data
        /// buffer is released, not the memory holding the descriptor itself.
        /// </summary>
        public unsafe void Dispose()
        {
            // release the buffer
            if (Buffer != null)
            {
                Marshal.FreeHGlobal(new IntPtr(Buffer));
                Buffer = null;
                BufferSize = 0;
            }
        }

		public struct OverlappedEx
		{
			public NativeOverlapped NativeOverlapped;
			public unsafe ReadBufferDesc* PReadBufferDesc;
		}
	}

    public class ReadBufferPoolBase : IDisposable
    {
        protected readonly uint CacheSize;
        protected readonly uint Mask;
        protected uint writeIdx;
        protected uint readIdx;

        protected IntPtr itemsIntPtr;
        protected unsafe ReadBufferDesc** items;

        [DllImport("msvcrt.dll", EntryPoint = "memset", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr MemSet(IntPtr dest, int c, UIntPtr count);

        public unsafe ReadBufferPoolBase(uint cachePowerOf2)
        {
            // CacheSize is 2^cachePowerOf2 and Mask keeps the low bits, so idx & Mask wraps the
            // counters into the ring: with 3, the size is 8 and the mask is 7, and counter 9 maps
            // to slot 1.
            CacheSize = (uint) Math.Pow(2, cachePowerOf2);
            Mask = CacheSize - 1;
            uint elemSize = (uint) Marshal.SizeOf(typeof (ReadBufferDesc*));
            ulong itemsSize = elemSize*CacheSize;
            itemsIntPtr = Marshal.AllocHGlobal((int) itemsSize);
            items = (ReadBufferDesc**) itemsIntPtr.ToPointer();

            // memset to set it all 0
            MemSet(itemsIntPtr, 0, new UIntPtr(itemsSize));
        }

		/// <summary>
		/// The finalizer calls the virtual Dispose, so a derived override runs as well; resetting
		/// itemsIntPtr makes a second call do nothing.
		/// </summary>
		~ReadBufferPoolBase()
		{
			Dispose();
		}

        public virtual unsafe void Dispose()
        {
            if (itemsIntPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(itemsIntPtr);
                itemsIntPtr = IntPtr.Zero;
                items = null;
            }
        }

        /// <summary>
        /// Frees the data buffer first and then the descriptor's own block; any exception is
        /// swallowed so teardown continues.
        /// </summary>
        static protected unsafe void Dispose(ReadBufferDesc* pBufDesc)
        {
            try
            {
                pBufDesc->Dispose();
                Marshal.FreeHGlobal(new IntPtr(pBufDesc));
            }
            catch(Exception)
			{}
        }

      
    }

    public class SingleReaderSingleWriterPool : ReadBufferPoolBase
    {
        readonly uint bufferSize;
        readonly int sizeOfReadBufferDesc;

        public unsafe SingleReaderSingleWriterPool(uint bufferSize, uint cachePowerOf2) : base(cachePowerOf2)
        {
            this.bufferSize = bufferSize;
            sizeOfReadBufferDesc = Marshal.SizeOf(typeof (ReadBufferDesc));
            // Fills every slot with a fresh descriptor, leaving writeIdx at CacheSize and readIdx
            // at 0, so the pool starts full.
            while (writeIdx < CacheSize)
            {
                ReadBufferDesc* p = CreateNew();
                items[writeIdx++] = p;
            }
        }

        public uint BufferSize { get { return bufferSize; } }

        private unsafe ReadBufferDesc* CreateNew()
        {
            ReadBufferDesc* p = (ReadBufferDesc*) Marshal.AllocHGlobal(sizeOfReadBufferDesc).ToPointer();
            p->Init(BufferSize, p);
            return p;
        }

        public unsafe ReadBufferDesc* Get()
        {
            // An empty ring does not block; a new descriptor is allocated instead, so more than
            // CacheSize descriptors can be outstanding at once.
            if (readIdx == writeIdx)
            {
                return CreateNew();
            }
            // The slot is copied before readIdx hands it back to the releasing thread.
            ReadBufferDesc* p = items[readIdx & Mask];
            readIdx++;
            return p;
        }

        public unsafe void Release(ReadBufferDesc* bufDesc)
        {
            // Full means writeIdx is exactly CacheSize ahead of readIdx; unsigned subtraction
            // keeps this test right after the counters wrap, for example writeIdx 2 and readIdx
            // 2^32-6 with size 8.
            if (writeIdx - CacheSize == readIdx)
			{
                // queue is full, kill the pointer
                Dispose(bufDesc);
                return;
			}
            bufDesc->Completed = false;  // don't pull it again until it is actually completed
            // The slot is stored before writeIdx shows it to the other thread.
            items[writeIdx & Mask] = bufDesc;
            writeIdx++;
        }

        public override unsafe void Dispose()
        {
            if (items != null)
            {
                // Frees only the descriptors held between readIdx and writeIdx; those handed out
                // belong to their holders.
                while (readIdx != writeIdx)
                {
                    ReadBufferDesc* p = items[readIdx++ & Mask];
                    Dispose(p);
                }
                base.Dispose();
            }
        }
    }

    public class SingleReaderSingleWriterQueue : ReadBufferPoolBase
    {
        public SingleReaderSingleWriterQueue(uint cachePowerOf2) : base(cachePowerOf2)
        {
        }

        public unsafe ReadBufferDesc* Pull()
        {
            // Returns null both when the queue is empty and when the oldest entry is not yet
            // Completed, so entries come out in push order even if later ones finish first.
            if (readIdx == writeIdx)
            {
                return null;
            }
            ReadBufferDesc* p = items[readIdx & Mask];
            if (!p->Completed)
            {
                return null;
            }
            readIdx++;
            return p;
        }

        public unsafe bool Push(ReadBufferDesc* bufDesc)
        {
            // Unlike the pool's Release, a full queue does not free the descriptor; the caller
            // keeps it and must handle the false result.
            if (writeIdx - CacheSize == readIdx)
            {
                return false;  // queue is full
            }
            items[writeIdx & Mask] = bufDesc;
            writeIdx++;
            return true;
        }

        public override unsafe void Dispose()
        {
            while (readIdx < writeIdx)
            {
                ReadBufferDesc* p = items[readIdx++ & Mask];
                Dispose(p);
            }
            base.Dispose();
        }
    }
}
