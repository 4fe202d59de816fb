using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// Opens the client end of a device pipe. On Windows this is kernel32 CreateFileW. Elsewhere
    /// a native handle cannot feed a FileStream, so the name is opened with a FileStream (with
    /// MONO_IOMAP=all, \\.\pipe\NAME is /pipe/NAME) whose handle is returned; the stream is kept
    /// here and never finalized, so the handle belongs to the caller alone. OpenStream gives the
    /// stream over that handle.
    /// </summary>
    internal static class NativePipeApi
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private static readonly List<FileStream> m_OpenedStreams = new List<FileStream>();

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        public static IntPtr OpenPipe(string strPipeName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return CreateFile(strPipeName, dwDesiredAccess, dwShareMode, lpSecurityAttributes,
                    dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile);
            }

            try
            {
                FileStream stream = new FileStream(strPipeName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, true);
                GC.SuppressFinalize(stream);
                GC.SuppressFinalize(stream.SafeFileHandle);
                lock (m_OpenedStreams)
                {
                    m_OpenedStreams.Add(stream);
                }
                return stream.SafeFileHandle.DangerousGetHandle();
            }
            catch (IOException)
            {
                return INVALID_HANDLE_VALUE;
            }
            catch (UnauthorizedAccessException)
            {
                return INVALID_HANDLE_VALUE;
            }
        }

        /// <summary>
        /// The stream over a handle from OpenPipe: an overlapped FileStream on Windows. Mono serves each
        /// pending BeginRead of such a stream on a pool thread blocked in read(), so with every pipe's
        /// read pending no pool thread is left for a BeginWrite until the pool grows (one thread each
        /// 0.5 s or slower): each command waits hundreds of ms, and one still unsent at its ReadTimeout
        /// loses its reply. Elsewhere reads and writes therefore run on threads of their own.
        /// </summary>
        public static Stream OpenStream(SafeFileHandle hPipe)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return new FileStream(hPipe, FileAccess.ReadWrite, 4096, true);
            }
            return new CaliperSerialPort.PortStream(null, new PipeStream(hPipe));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, uint nfds, int timeout);

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        /// <summary>
        /// A read first waits in poll() for data, waking every 100 ms to end once the handle is closed.
        /// On Windows closing the handle cancels a pending read; a read() left blocked in a closed pipe
        /// would take the reply meant for the next connection to the same pipe.
        /// </summary>
        private sealed class PipeStream : FileStream
        {
            private readonly SafeFileHandle m_hPipe;

            public PipeStream(SafeFileHandle hPipe)
                : base(hPipe, FileAccess.ReadWrite, 4096, false)
            {
                m_hPipe = hPipe;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                PollFd pollFd = new PollFd { fd = m_hPipe.DangerousGetHandle().ToInt32(), events = 1 };   // POLLIN
                while (!m_hPipe.IsClosed && (0 >= poll(ref pollFd, 1, 100)))    // also on EINTR from the GC's signals
                {
                }
                return base.Read(buffer, offset, count);    // throws once the handle is closed
            }
        }
    }
}
