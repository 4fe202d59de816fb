using System;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using IxteLor.USB;

namespace IxteLor.ZenlaVio
{
    public class ZenlaVioInputPipe : IMTLinkInputPipe, IDisposable
    {
    #region imports and constants

    [DllImport("kernel32.dll")]
    private static extern bool SetEvent(IntPtr hEvent);
    
    [DllImport("kernel32.dll")]
    private static extern bool PostQueuedCompletionStatus(
        IntPtr CompletionPort,
        uint dwNumberOfBytesTransferred,
        UIntPtr dwCompletionKey,
        IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateIoCompletionPort(
        IntPtr fileHandle,
        IntPtr existingCompletionPort,
        UIntPtr completionKey,
        uint numberOfConcurrentThreads);

    [DllImport("kernel32.dll")]
    private static extern bool GetQueuedCompletionStatus(
        IntPtr CompletionPort,
        out uint lpNumberOfBytes,
        out UIntPtr lpCompletionKey,
        out IntPtr lpOverlapped,
        uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    unsafe private static extern bool ReadFile(
        IntPtr handle,
        byte* bytes,
        uint numBytesToRead,
        IntPtr numBytesRead,
        ref NativeOverlapped overlapped );

    // Dataread event notifies that something was read
    // so OS should activate the worker thread
    private const uint INFINITE = 0xFFFFFFFF;
    private const uint WAIT_ABANDONED = 0x00000080 + 0; // ERROR_ABANDONED_WAIT_0
    private const uint WAIT_OBJECT_0 = 0;
    private const uint WAIT_TIMEOUT = 0x00000102;

    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_OVERLAPPED = 0x40000000;

    #endregion

    // Handle of dataread event
    private IntPtr m_hDataReadEvent;

    // Handle of the USB pipe
    private IntPtr m_hHandleUSB;

    // Flag for stopping and exiting thread
    private bool m_bProcessThreadEnabled;

    // Blocking read pipe threads
    private Thread processThread;

    // pools and queues
    private const uint READ_BUFFER_SIZE = 256;
    private SingleReaderSingleWriterQueue bufferQueue;
    private SingleReaderSingleWriterPool bufferPool;

    private ReadDataHandler readDataHandler;
    private String deviceName;

    private Stream debugRawBuffersFile;

    public ZenlaVioInputPipe(String deviceName, uint pipe)
        {
            // For example, device "Dev" with pipe 3 gives "Dev\PIPE03".
            this.deviceName = String.Format("{0}\\PIPE{1:00}", deviceName, pipe);

            // data buffer has arrived event
            m_hDataReadEvent = ZenlaVioPipe.CreateEvent(IntPtr.Zero, false, false, null);
            
            // This creates 10 buffers of 256 bytes each. Eight of them are kept in flight as
            // outstanding reads.
            bufferPool = new SingleReaderSingleWriterPool(READ_BUFFER_SIZE, 10 /*NUMBER_OF_POOL_BUFFERS*/);
            bufferQueue = new SingleReaderSingleWriterQueue(16/*QUEUE_SIZE*/);
        }

        ~ZenlaVioInputPipe()
        {
            Dispose();
        }

        /// <summary>
        /// Method that gets and sets the ReadDataHandler
        /// </summary>
        public ReadDataHandler ReadDataHandler
        {
            get { return readDataHandler; }
            set { readDataHandler = value; }
        }

        /// <summary> Stops the threads and releases handles and buffers </summary>
        public void Dispose()
        {
            // Both threads dereference pool buffers, so they are stopped before the pool and queue
            // are disposed.
            StopProcessThread();
            StopReadThread();

            ZenlaVioPipe.DoCloseHandle(ref m_hDataReadEvent);
            ZenlaVioPipe.DoCloseHandle(ref m_hHandleUSB);

            bufferPool.Dispose();
            bufferQueue.Dispose();
        }
        
        private void StartProcessThread()
        {
            m_bProcessThreadEnabled = true;
            processThread = new Thread(new ThreadStart(ProcessThreadProc));
            processThread.Priority = ThreadPriority.Highest;
            processThread.Name = String.Format("Process_{0}", deviceName );
            processThread.Start();
        }

        private void StopProcessThread()
        {
            m_bProcessThreadEnabled = false;
            // This wakes the process thread so it sees the cleared flag and exits.
            SetEvent(m_hDataReadEvent);
            KillThread(ref processThread);
        }

        private void StopReadThread()
        {
            m_bReaderThreadEnabled = false;

            if( m_hReadCompletionPort != IntPtr.Zero )
            {
                // wake up the thread
                PostQueuedCompletionStatus(m_hReadCompletionPort, 0, System.UIntPtr.Zero, IntPtr.Zero);
            }
            KillThread(ref readThread);
            ZenlaVioPipe.DoCloseHandle(ref m_hReadCompletionPort);
            ZenlaVioPipe.DoCloseHandle(ref m_hHandleUSB);
        }

        /// <summary>
        /// Waits up to 15 × 100 ms = 1.5 s for the thread to clear its own field on exit. After
        /// that the thread is aborted.
        /// </summary>
        private void KillThread(ref Thread thread)
        {
            uint retry = 0;
            while (thread != null && retry < 15)
            {
                Thread.Sleep(100);
                retry++;
            }
            Thread threadToStop = thread;
            if (threadToStop != null)
            {
                threadToStop.Priority = ThreadPriority.Lowest;
                threadToStop.Abort();
                thread = null;
            }
        }

        /// <summary> 
        /// Thread procedure that waits forever for data to be read
        /// and raises event to signal application 
        /// </summary>
        unsafe private void ProcessThreadProc()
        {
            while (true)
            {
                // Wait until OS says oit's ok to interrogate
                WaitForSingleObject(m_hDataReadEvent, INFINITE);

                // Stop the thread
                if (!m_bProcessThreadEnabled) break;

                ReadBufferDesc * pReadBuffer;
                // One signal may cover several completions, so the queue is drained completely on
                // each wake.
                while ((pReadBuffer = bufferQueue.Pull()) != null)
                {
                    // check how many bytes were read
                    uint number = pReadBuffer->ActualLen;

                    // pass the data to the handler
                    if (number > 0)
                    {
                        // This runs on the process thread. The buffer goes back to the pool right
                        // after the call, so the handler must copy any data it keeps before
                        // returning.
                        ReadDataHandler(pReadBuffer->Buffer, number);
                    }
                    bufferPool.Release(pReadBuffer);
                }
            }
            // Clearing the field tells KillThread that the thread has ended normally.
            processThread = null;
        }

        // Reader thread functions:
        private bool m_bReaderThreadEnabled;
        private Thread readThread;

        // data read queue
        private IntPtr m_hReadCompletionPort;

        public bool StartReading()
        {
            // Stopping first means a repeated StartReading never leaves a second pair of threads
            // or open handles.
            StopReading();

            // The stop leaves the cancelled reads' buffers queued and never completed; a new queue
            // keeps them from holding back the reads started below.
            bufferQueue.Dispose();
            bufferQueue = new SingleReaderSingleWriterQueue(16/*QUEUE_SIZE*/);

            m_hHandleUSB = ZenlaVioPipe.CreateFile( this.deviceName, GENERIC_READ | GENERIC_WRITE,
                        0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            // CreateFile reports failure as -1. A device that cannot be opened is reported here,
            // and no thread is started.
            if (-1 == m_hHandleUSB.ToInt32())
            {
                int error = Marshal.GetLastWin32Error();
                return false;
            }

            StartProcessThread();

            // This raises the whole process to real-time priority. StopReading does not lower it
            // again.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.RealTime;

            m_bReaderThreadEnabled = true;
            readThread = new Thread(new ThreadStart(ReadThreadProc));
            readThread.Priority = ThreadPriority.Highest;
            readThread.Name = String.Format("Read_{0}", deviceName);
            readThread.Start();
            return true;
        }

        public void StopReading()
        {
            StopReadThread();
            StopProcessThread();
        }

        /// <summary>
        /// Only completions carrying this key are treated as reads. It is the low 32 bits of the
        /// current ticks, so ticks 0x123456789 give key 0x23456789. The wake-up posted by
        /// StopReadThread uses key zero and is never taken as a read.
        /// </summary>
        readonly UIntPtr CompletionKey = new UIntPtr((uint)(DateTime.Now.Ticks & 0xFFFFFFFF));
        ulong m_ulBufferReadCount = 0;

        unsafe private void ReadThreadProc()
        {
            // the thread will handle the USB read operations (previously there was another ZenlaVioInputPipe class solely for this purpose)
            m_hReadCompletionPort = CreateIoCompletionPort(m_hHandleUSB, IntPtr.Zero, CompletionKey, 0);

            // issue 8 overlapped reads in advance
            for (int i = 0; i < 8; i++)
            {
                ReadBufferDesc * pReadBuffer = bufferPool.Get();
                // The byte count pointer is null because the count arrives with the completion.
                bool io = ReadFile(m_hHandleUSB, pReadBuffer->Buffer, pReadBuffer->BufferSize, IntPtr.Zero, ref pReadBuffer->OverlapEx.NativeOverlapped);
                // Buffers are queued in the order their reads were issued, so the consumer sees
                // the data in the order it arrived.
                bufferQueue.Push(pReadBuffer);
                if (!io)
                {
                    int error = Marshal.GetLastWin32Error();
                }
            }

            uint numberOfBytes;
            UIntPtr completionKey;
            IntPtr bufferPtr = IntPtr.Zero;
            bool result;

            while (true)
            {
                result = GetQueuedCompletionStatus(m_hReadCompletionPort, out numberOfBytes, out completionKey, out bufferPtr, INFINITE);

                // The flag is checked before bufferPtr is used, because the stop wake-up carries
                // zero bytes and a null overlapped pointer.
                if (!m_bReaderThreadEnabled)
                {
                    ZenlaVioPipe.CancelIo(m_hHandleUSB);
                    break;
                }

                // A failed wait without a packet is skipped. A failed read still returns its buffer;
                // it is handled below as an empty one, so a replacement read is issued for it.
                if (!result && bufferPtr == IntPtr.Zero)
                {
                    int error = Marshal.GetLastWin32Error();
                    continue;
                }

                if (completionKey.Equals(CompletionKey))
                {
                    // retrieve the buffer of the completed read
                    ReadBufferDesc.OverlappedEx * pOvEx = (ReadBufferDesc.OverlappedEx * )(void*)bufferPtr;
                    // bufferPtr is the address of OverlapEx.NativeOverlapped that was passed to
                    // ReadFile. Casting it to OverlappedEx relies on NativeOverlapped being that
                    // struct's first field.
                    ReadBufferDesc * pReadBuffer = pOvEx->PReadBufferDesc;

                    // track buffers
                    m_ulBufferReadCount += numberOfBytes;

                    // handle buffers:
                    pReadBuffer->ActualLen = numberOfBytes;
                    pReadBuffer->Completed = true;
                    SetEvent(m_hDataReadEvent); // notify consumer that data is waitng


                    // Issue next read
                    ReadBufferDesc * pNextReadBuffer = bufferPool.Get();
                    result = ReadFile(m_hHandleUSB, pNextReadBuffer->Buffer, pNextReadBuffer->BufferSize, IntPtr.Zero, ref pNextReadBuffer->OverlapEx.NativeOverlapped);
                    // Push fails only while the queue is full. Signalling again lets the consumer
                    // drain it.
                    while ( !bufferQueue.Push( pNextReadBuffer ) )
                    {
                        SetEvent(m_hDataReadEvent); // notify consumer that data is waitng
                    }
                }
            } // while()

            // Clearing the field tells KillThread that the thread has ended normally.
            readThread = null;

            // close the Completion Port
            ZenlaVioPipe.DoCloseHandle(ref m_hReadCompletionPort);
            // close the file handle
            ZenlaVioPipe.DoCloseHandle(ref m_hHandleUSB);
        }

        public void SetReadHandler(ReadDataHandler readDataHandler)
        {
            ReadDataHandler = readDataHandler;
        }
    }
}
