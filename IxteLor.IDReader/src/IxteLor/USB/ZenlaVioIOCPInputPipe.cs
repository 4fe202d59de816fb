using System;
using System.Runtime.InteropServices;
using System.Threading;
using IxteLor.ZenlaVio;

namespace IxteLor.USB
{
    /// <summary>
    /// Reads a bulk pipe of a ZenlaVio device through an I/O completion port. A read thread keeps
    /// READS_IN_FLIGHT overlapped reads pending and hands the buffers to the read handler in the
    /// order the reads were issued, reissuing each read once its buffer has been handled.
    /// </summary>
    public unsafe class ZenlaVioIOCPInputPipe : ZenlaVioInputPipe
    {
        const uint INFINITE = 0xFFFFFFFF;
        const int READS_IN_FLIGHT = 8;
        const int READ_BUFFER_SIZE = 256;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort, UIntPtr completionKey, uint numberOfConcurrentThreads);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetQueuedCompletionStatus(IntPtr completionPort, out uint lpNumberOfBytes, out UIntPtr lpCompletionKey, out IntPtr lpOverlapped, uint dwMilliseconds);

        [DllImport("kernel32.dll")]
        static extern bool PostQueuedCompletionStatus(IntPtr completionPort, uint dwNumberOfBytesTransferred, UIntPtr dwCompletionKey, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(IntPtr handle, byte* bytes, uint numBytesToRead, IntPtr numBytesRead, NativeOverlapped* overlapped);

        readonly string pipePath;

        /// <summary>
        /// Completions of the reads carry this key; the wake-up posted by StopReading carries 0.
        /// </summary>
        readonly UIntPtr completionKey = new UIntPtr(1);

        Thread readThread;
        volatile bool reading;
        IntPtr hPipe = new IntPtr(-1);
        IntPtr hPort;

        public ZenlaVioIOCPInputPipe(char* devicePath, uint pipe)
        {
            // The caller frees devicePath right after this call, so the name is copied here. It
            // comes from Marshal.StringToHGlobalAuto, so PtrToStringAuto reads it back.
            pipePath = string.Format(@"{0}\PIPE{1:00}", Marshal.PtrToStringAuto((IntPtr)devicePath), pipe);
        }

        public override bool StartReading()
        {
            StopReading();
            hPipe = ZenlaVioPipe.CreateFile(pipePath, ZenlaVioPipe.GENERIC_READ | ZenlaVioPipe.GENERIC_WRITE, 0,
                IntPtr.Zero, ZenlaVioPipe.OPEN_EXISTING, ZenlaVioPipe.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (hPipe.ToInt64() == -1)
            {
                return false;
            }

            hPort = CreateIoCompletionPort(hPipe, IntPtr.Zero, completionKey, 0);
            if (hPort == IntPtr.Zero)
            {
                ZenlaVioPipe.DoCloseHandle(ref hPipe);
                return false;
            }

            reading = true;
            readThread = new Thread(ReadThreadProc);
            readThread.IsBackground = true;
            readThread.Name = "Read_" + pipePath;
            readThread.Start();
            return true;
        }

        /// <summary>
        /// Wakes the read thread and waits for it to cancel its reads and close the pipe, unless
        /// called from the read handler itself.
        /// </summary>
        public override void StopReading()
        {
            Thread thread = readThread;
            if (thread == null)
            {
                return;
            }

            readThread = null;
            reading = false;
            PostQueuedCompletionStatus(hPort, 0, UIntPtr.Zero, IntPtr.Zero);
            if (thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        void ReadThreadProc()
        {
            int slotSize = sizeof(NativeOverlapped) + READ_BUFFER_SIZE;
            IntPtr memory = Marshal.AllocHGlobal(READS_IN_FLIGHT * slotSize);
            var completed = new uint?[READS_IN_FLIGHT];
            int pending = 0;
            try
            {
                for (int i = 0; i < READS_IN_FLIGHT; i++)
                {
                    IssueRead((byte*)memory + i * slotSize, ref pending);
                }

                int next = 0;
                while (reading)
                {
                    uint bytes;
                    UIntPtr key;
                    IntPtr overlapped;
                    bool success = GetQueuedCompletionStatus(hPort, out bytes, out key, out overlapped, INFINITE);
                    if (!reading)
                    {
                        break;
                    }
                    if (key != completionKey || overlapped == IntPtr.Zero)
                    {
                        continue;
                    }

                    pending--;
                    completed[((byte*)overlapped - (byte*)memory) / slotSize] = success ? bytes : 0;
                    // Buffers go to the handler in the order their reads were issued.
                    for (; completed[next].HasValue; next = (next + 1) % READS_IN_FLIGHT)
                    {
                        byte* slot = (byte*)memory + next * slotSize;
                        uint length = completed[next].Value;
                        completed[next] = null;
                        ReadDataHandler handler = readDataHandler;
                        if (length > 0 && handler != null)
                        {
                            handler(slot + sizeof(NativeOverlapped), length);
                        }
                        if (reading)
                        {
                            IssueRead(slot, ref pending);
                        }
                    }
                }

                // The cancelled reads still complete on the port; their buffers must not be freed
                // before that.
                ZenlaVioPipe.CancelIo(hPipe);
                while (pending > 0)
                {
                    uint bytes;
                    UIntPtr key;
                    IntPtr overlapped;
                    if (!GetQueuedCompletionStatus(hPort, out bytes, out key, out overlapped, 1000) && overlapped == IntPtr.Zero)
                    {
                        break;
                    }
                    if (key == completionKey && overlapped != IntPtr.Zero)
                    {
                        pending--;
                    }
                }
            }
            finally
            {
                ZenlaVioPipe.DoCloseHandle(ref hPort);
                ZenlaVioPipe.DoCloseHandle(ref hPipe);
                hPipe = new IntPtr(-1);
                Marshal.FreeHGlobal(memory);
            }
        }

        void IssueRead(byte* slot, ref int pending)
        {
            var overlapped = (NativeOverlapped*)slot;
            *overlapped = new NativeOverlapped();
            // A read that finishes at once still posts its completion to the port, so success and
            // pending are handled alike; a read that fails outright posts nothing.
            if (ReadFile(hPipe, slot + sizeof(NativeOverlapped), READ_BUFFER_SIZE, IntPtr.Zero, overlapped)
                || Marshal.GetLastWin32Error() == 997)
            {
                pending++;
            }
        }
    }
}
