using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// Opens the client end of a device pipe. On Windows this is kernel32 CreateFileW. Elsewhere
    /// a native handle cannot feed a FileStream, so the name is opened with a FileStream (with
    /// MONO_IOMAP=all, \\.\pipe\NAME is /pipe/NAME) whose handle is returned; the stream is kept
    /// here and never finalized, so the handle belongs to the caller alone.
    /// </summary>
    internal static class NativePipeApI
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
    }
}
