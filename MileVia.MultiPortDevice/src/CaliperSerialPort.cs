using System;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;

namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// The serial port of a SerialPortDevice. On Windows its BaseStream is the framework's own.
    /// Elsewhere it lets a BeginRead stay pending while a BeginWrite runs: a stream that only has
    /// synchronous Read and Write (Mono's serial stream) would otherwise hold every BeginWrite
    /// until the pending read completes. Reads wake every ReadTimeout to notice a closed port.
    /// </summary>
    public class CaliperSerialPort : SerialPort
    {
        private Stream m_BaseStream;

        public CaliperSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
            ReadTimeout = 500;
        }

        public new Stream BaseStream
        {
            get
            {
                Stream stream = base.BaseStream;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    return stream;
                }
                if ((null == m_BaseStream) || !ReferenceEquals(((PortStream)m_BaseStream).Inner, stream))
                {
                    m_BaseStream = new PortStream(this, stream);
                }
                return m_BaseStream;
            }
        }

        /// <summary>
        /// Runs each BeginRead and BeginWrite on a thread of its own (not the pool, where blocked reads
        /// of other ports may hold every thread) over the port's synchronous stream. The device pipes
        /// use it too, with no port (NativePipeApi.OpenStream).
        /// </summary>
        internal sealed class PortStream : Stream
        {
            private readonly CaliperSerialPort m_Port;
            public readonly Stream Inner;

            public PortStream(CaliperSerialPort port, Stream inner)
            {
                m_Port = port;
                Inner = inner;
            }

            public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                return ToAsyncResult(Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        try
                        {
                            return Inner.Read(buffer, offset, count);
                        }
                        catch (TimeoutException)
                        {
                            if (!m_Port.IsOpen)
                                throw new IOException("The port is closed.");
                        }
                    }
                }, TaskCreationOptions.LongRunning), callback, state);
            }

            public override int EndRead(IAsyncResult asyncResult)
            {
                return ((Task<int>)asyncResult).GetAwaiter().GetResult();
            }

            public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                return ToAsyncResult(Task.Factory.StartNew(() => { Inner.Write(buffer, offset, count); return count; }, TaskCreationOptions.LongRunning), callback, state);
            }

            public override void EndWrite(IAsyncResult asyncResult)
            {
                ((Task<int>)asyncResult).GetAwaiter().GetResult();
            }

            private static Task<int> ToAsyncResult(Task<int> task, AsyncCallback callback, object state)
            {
                TaskCompletionSource<int> source = new TaskCompletionSource<int>(state);
                task.ContinueWith(t =>
                {
                    if (t.IsFaulted) source.TrySetException(t.Exception.InnerExceptions);
                    else if (t.IsCanceled) source.TrySetCanceled();
                    else source.TrySetResult(t.Result);
                    if (null != callback) callback(source.Task);
                }, TaskContinuationOptions.ExecuteSynchronously);
                return source.Task;
            }

            public override int Read(byte[] buffer, int offset, int count) { return Inner.Read(buffer, offset, count); }
            public override void Write(byte[] buffer, int offset, int count) { Inner.Write(buffer, offset, count); }
            public override void Flush() { Inner.Flush(); }
            public override bool CanRead { get { return Inner.CanRead; } }
            public override bool CanWrite { get { return Inner.CanWrite; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
