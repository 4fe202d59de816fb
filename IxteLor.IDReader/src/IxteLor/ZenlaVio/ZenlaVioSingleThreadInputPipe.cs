using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using IxteLor.USB;

namespace IxteLor.ZenlaVio
{
    /// <summary>
    /// An InputPipe implements the USB.IInputPipe and uses the ZenlaVio Single Thread Driver
    /// Reference Material: http://www.codeproject.com/KB/mcpp/MfcAsynUsbIo/MfcAsynUsbIo.htm
    /// </summary>
    public class ZenlaVioSingleThreadInputPipe: IMTLinkInputPipe, IDisposable
    {
        /// <summary>
        /// Each overlapped read asks for up to this many bytes.
        /// </summary>
        const uint READ_BUFFER_SIZE = 256;

        #region Native Functions
        [DllImport("Kernel32.dll", SetLastError = false)]
        private static extern bool SetEvent(IntPtr hEvent);
        [DllImport("Kernel32.dll", SetLastError = false)]
        private static extern bool PostQueuedCompletionStatus(IntPtr CompletionPort, uint dwNumberOfBytesTransferred, UIntPtr dwCompletionKey, IntPtr lpOverlapped);
        const uint INFINITE = 0xFFFFFFFF;
        const uint WAIT_ABANDONED = 0x00000080;
        const uint WAIT_OBJECT_0 = 0x00000000;
        const uint WAIT_TIMEOUT = 0x00000102;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort, UIntPtr completionKey, uint numberOfConcurrentThreads);
        /// <summary>
        /// Returns completion packets from an I/O completion port.
        /// </summary>
        /// <param name="CompletionPort"></param>
        /// <param name="lpNumberOfBytes"></param>
        /// <param name="lpCompletionKey"></param>
        /// <param name="lpOverlapped"></param>
        /// <param name="dwMilliseconds"></param>
        /// <returns>
        /// <para>To get extended error information, call GetLastError.</para>
        /// <para> If GetQueuedCompletionStatus does not succeed because 
        /// the lpOverlapped parameter is not NULL, the return value is zero</para>
        /// </returns>
        [DllImport("Kernel32.dll", SetLastError = false)]
        private static extern bool GetQueuedCompletionStatus(
            IntPtr CompletionPort,
            out uint lpNumberOfBytes,
            out UIntPtr lpCompletionKey,
            out IntPtr lpOverlapped,
            uint dwMilliseconds
            );
        #endregion
        // - USB Read Interface -------------------------
        /// <summary>
        /// Access the ReadFile function of the Win32 API
        /// </summary>
        /// <param name="handle">Handle to a file opened for asynchronous IO</param>
        /// <param name="bytes">Buffer to write data into</param>
        /// <param name="numBytesToRead">Number of bytes to read</param>
        /// <param name="numBytesRead">Return the actual number of bytes read</param>
        /// <param name="overlapped">Data structure required for asynchronous IO</param>
        /// <returns>True if successful, false if not</returns>
        [DllImport("kernel32", SetLastError = true)]
        static extern unsafe bool ReadFile(
                IntPtr handle, byte* bytes, uint numBytesToRead,
              IntPtr numBytesRead, ref System.Threading.NativeOverlapped overlapped);

        #region Constructors
        public ZenlaVioSingleThreadInputPipe(string deviceName, uint pipe)
        {
            // Initialize the device name string
            this.deviceName = String.Format(@"{0}\PIPE{1:00}", deviceName, pipe);

            // The pool holds 10 buffers and 8 reads are posted at start, which leaves spares for
            // reposting while completed buffers wait to be processed.
            bufferPool = new SingleReaderSingleWriterPool(READ_BUFFER_SIZE, 10);

            bufferQueue = new SingleReaderSingleWriterQueue(16);


            // Create a unitque (ie. WinRFID ID) key for the device.
            uint temp = (uint)(DateTime.Now.Ticks & 0xffffffff); // This number should be unique system-wide
            // Only completion packets carrying this key are treated as finished reads.
            this.CompletionKey = new UIntPtr(temp); // get the unique address
        }
        #endregion

        #region Fields
        readonly string deviceName;
        IntPtr m_hHandleUSB = System.IntPtr.Zero;
        // - IO Completion Ports --------------------
        readonly UIntPtr CompletionKey;

        // Handles associated with reading
        IntPtr m_hReadCompletionPort;

        ulong m_ulBufferReadCount;

        SingleReaderSingleWriterPool bufferPool;
        SingleReaderSingleWriterQueue bufferQueue;

        USB.ReadDataHandler readDataHandler;
        public USB.ReadDataHandler ReadDataHandler
        {
            get { return readDataHandler; }
            set { this.readDataHandler = value; }
        }

        bool disposed;

        #region Confirmation Handlers


        /// <summary>
        /// Issue a cancel read request to terminate all pending IO.
        /// </summary>
        public void Dispose()
        {
            // The disposed flag makes repeated calls, including the one from the finalizer, do
            // nothing.
            lock (this)
            {
                if (disposed) return;

                disposed = true;
                // The thread and its pending reads use the pool and queue buffers, so it is
                // stopped before they are disposed.
                StopReadThread();
                if (bufferPool != null)
                {
                    bufferPool.Dispose();
                    bufferPool = null;
                }

                if (bufferQueue != null)
                {
                    bufferQueue.Dispose();
                    bufferQueue = null;
                }
            }
        }

        #endregion
        #endregion

        #region Public Methods
        #region Thread Functions

        private void StopReadThread()
        {
            // Signal the thread to stop
            m_bReaderThreadEnabled = false;

            /* Write to the readCompletionPort, to stop it from being blocked on GetQueuedCompletionStatus. */
            if (m_hReadCompletionPort != IntPtr.Zero)
            {
                // The stop flag is cleared before this wake-up packet is posted. This way the
                // woken thread sees it and leaves its loop instead of waiting forever.
                PostQueuedCompletionStatus(m_hReadCompletionPort, 0, UIntPtr.Zero, IntPtr.Zero);
            }

            // Stop the monitor thread
            KillThread(ref readThread);

            ZenlaVioPipe.DoCloseHandle(ref m_hReadCompletionPort);

            // Close handles
            ZenlaVioPipe.DoCloseHandle(ref m_hHandleUSB);
        }

        private void KillThread(ref Thread thread)
        {
            // Waits up to 15 x 100 ms = 1.5 s for the read thread to clear the field as it exits,
            // then aborts it.
            for (uint n = 0; (thread != null) && (n < 15); n++)
                System.Threading.Thread.Sleep(100);

            // Copied to a local so the null check and the abort use the same reference.
            var threadToStop = thread;
            if (threadToStop != null)
            {
                // this should do nothing as we're already exiting...
                threadToStop.Priority = ThreadPriority.Lowest;

                // kill it
                threadToStop.Abort();

                // we're done. Bye!
                thread = null;
            }
        }

        bool m_bReaderThreadEnabled;

        Thread readThread;

        unsafe void ProcessData()
        {
            ReadBufferDesc* readBuffer = (ReadBufferDesc*)0;
            // Buffers of zero length skip the handler but still go back to the pool.
            while ((readBuffer = bufferQueue.Pull()) != null)
            {
                uint ActualLen = readBuffer->ActualLen;
                if (ActualLen > 0)
                {
                    // The handler runs on the read thread and must be set before reading starts.
                    // New reads are not posted while it runs.
                    ReadDataHandler(readBuffer->Buffer, ActualLen);
                }

                bufferPool.Release(readBuffer);
            }
        }

        /// <summary>
        /// Start executing IO.
        /// </summary>
        /// <returns></returns>
        public bool StartReading()
        {
            // Stop any present read cycle
            this.StopReading();

            // The stop leaves the cancelled reads' buffers queued and never completed; a new queue
            // keeps them from holding back the reads started below.
            bufferQueue.Dispose();
            bufferQueue = new SingleReaderSingleWriterQueue(16);

            // Open device for reading and writing.
            m_hHandleUSB = ZenlaVioPipe.CreateFile(
                        deviceName,
                        ZenlaVioPipe.GENERIC_READ | ZenlaVioPipe.GENERIC_WRITE, // access (read-write) mode
                        0, // share mode
                        IntPtr.Zero, // pointer to security attributes
                        ZenlaVioPipe.OPEN_EXISTING,  // how to create
                        ZenlaVioPipe.FILE_FLAG_OVERLAPPED,   // file attributes, including overlap
                        IntPtr.Zero   // handle to file with attributes to copy
                        );

            // A device that cannot be opened is reported here; no read thread is started.
            if (-1 == m_hHandleUSB.ToInt32())
            {
                int LastError = Marshal.GetLastWin32Error();
                return false;
            }

            // This raises the priority of the whole process, not only this pipe.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.RealTime;

            // The flag is set before the thread starts so the first completion is not taken as a
            // stop.
            m_bReaderThreadEnabled = true;

            // Start the thread
            readThread = new Thread(ReadThreadProc);
            readThread.Priority = ThreadPriority.Highest;
            readThread.Name = string.Format("Read_{0}", this.deviceName);
            readThread.Start();

            return true;
        }

        /// <summary>
        /// Stop executing IO - USB commands will still be accepted, they are just not 
        /// executed until StartReading() is called again.
        /// </summary>
        public void StopReading()
        {
            StopReadThread();
        }

        #endregion



        #region Read Thread
        // - Thread --------------------
        // 

        unsafe void ReadThreadProc()
        {
            // Create the associated port, letting the system choose the number of concurrent threads.
            m_hReadCompletionPort = CreateIoCompletionPort(m_hHandleUSB, System.IntPtr.Zero, CompletionKey, 0);

            // Eight reads are kept pending so the device always has buffers to fill; each
            // completion reposts one.
            for (int i = 0; i < 8; i++)
            {
                var buffer = bufferPool.Get();

                // No byte count pointer is passed because the read is overlapped; the count comes
                // from the completion packet.
                bool success = ReadFile(
                        m_hHandleUSB,
                        buffer->Buffer,
                        buffer->BufferSize,
                        IntPtr.Zero,
                        ref buffer->OverlapEx.NativeOverlapped
                        );

                // Buffers are queued in the order their reads were issued, even when ReadFile
                // fails.
                bufferQueue.Push(buffer);

                if (!success)
                {
                    int lastError = Marshal.GetLastWin32Error();
                }
            }

            while (true)
            {
                IntPtr lpOverLapped = System.IntPtr.Zero;
                UIntPtr lpCompletionKey = System.UIntPtr.Zero;
                uint transferredSize = 0;

                bool success = GetQueuedCompletionStatus(m_hReadCompletionPort, out transferredSize, out lpCompletionKey, out lpOverLapped, INFINITE);

                // The stop flag is checked before the packet is used, so the wake-up packet posted
                // on stop is never treated as data.
                if (!m_bReaderThreadEnabled)
                {
                    ZenlaVioPipe.CancelIo(m_hHandleUSB);
                    break;
                }

                // The wake-up packet posted on stop uses key zero, so it never passes the key test
                // below. A failed read still returns its buffer; it is handled below as an empty
                // one, so its read is reissued.
                if (!success && lpOverLapped == IntPtr.Zero)
                {
                    // The port gives a null packet on shutdown, so this is not necessarily an error
                    int lastError = Marshal.GetLastWin32Error();
                }
                else if (lpCompletionKey == this.CompletionKey)
                {
                    // The packet returns the address of the NativeOverlapped inside the buffer.
                    // The cast relies on that field being at the start of OverlappedEx.
                    ReadBufferDesc.OverlappedEx* overlapped = (ReadBufferDesc.OverlappedEx*)(void*)lpOverLapped;
                    var buffer = overlapped->PReadBufferDesc;

                    // Running total of bytes received on this pipe.
                    m_ulBufferReadCount += transferredSize;

                    buffer->ActualLen = transferredSize;
                    buffer->Completed = true;
                    ProcessData();

                    buffer = bufferPool.Get();
                    success = ReadFile(
                            m_hHandleUSB,
                            buffer->Buffer,
                            buffer->BufferSize,
                            IntPtr.Zero,
                            ref buffer->OverlapEx.NativeOverlapped
                            );

                    // When the queue is full, it is drained until the new buffer fits.
                    while (!bufferQueue.Push(buffer))
                    {
                        ProcessData();
                    }
                }
            }

            // Clearing the field lets KillThread stop waiting without aborting.
            readThread = null;

            ZenlaVioPipe.DoCloseHandle(ref m_hReadCompletionPort);

            // Close handles
            ZenlaVioPipe.DoCloseHandle(ref m_hHandleUSB);
        }
        #endregion
        #endregion

        /// <summary>
        /// The finalizer stops the thread and closes the handles if Dispose was never called.
        /// </summary>
        ~ZenlaVioSingleThreadInputPipe()
        {
            Dispose();
        }

        public void SetReadHandler(ReadDataHandler readDataHandler)
        {
            ReadDataHandler = readDataHandler;
        }
    }
}
