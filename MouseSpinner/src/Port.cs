using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MouseSpinner
{
    /// <summary>
    /// Serial port boundary class for the MVI-2
    /// </summary>
    internal class Port : IComWrapper
    {
        /// <summary>
        /// Replaced by TryOpen; this instance exists so IsOpen and Close have a port to query
        /// before the first open.
        /// </summary>
        private SerialPort _port = new SerialPort();
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Reused by every read; each chunk is copied out before being raised, so the next read
        /// cannot overwrite it.
        /// </summary>
        private readonly byte[] _buffer = new byte[blockLimit];
        private readonly TaskFactory _taskFactory = new TaskFactory();
        private string _responseLine = string.Empty;
        private Action<string> _readLineAction;
        private bool _done;
        /// <summary>
        /// Upper bound on bytes taken per read; the buffer above is sized from it.
        /// </summary>
        private static int blockLimit = 100;

        /// <summary>
        /// Port number to be opened and started reading data
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// Reads one chunk, hands it to the line assembler, then schedules itself again so reading
        /// continues until the token is cancelled or a read fails.
        /// </summary>
        private async void ReadData(CancellationToken token)
        {
              try
              {
                  // A zero count raises nothing and the loop simply reads again.
                  var byteCount = await _port.BaseStream.ReadAsync(_buffer, 0, blockLimit);
                  if (byteCount != 0)
                  {
                      var received = new byte[byteCount];
                      Buffer.BlockCopy(_buffer, 0, received, 0, byteCount);
                      RaiseAppSerialDataEvent(received);
                  }
            }
              catch (IOException exc)
              {
                  // Closing the port during a pending read surfaces as an IOException; after
                  // cancellation that is the normal way out, not an error.
                  if (token.IsCancellationRequested)
                  {
                      // Close polls this flag to know the reader has stopped.
                      _done = true;
                      return;
                  }
                  // Any other IO failure closes the port and records the exception in Error.
                  HandleAppSerialError(exc);
              }
              catch (OperationCanceledException)
              {
                  _done = true; 
                  return;
              }
              catch (Exception)
              {
                  _done = true;
                  return;
              }
            if (token.IsCancellationRequested)
                return;
            // Each read runs as a new task rather than a loop, so the reader never blocks the
            // thread that opened the port.
            await _taskFactory.StartNew(() => ReadData(token));
        }

        /// <summary>
        /// Exception that occured trying to open or read the port.  Null if no exception.
        /// </summary>
        public Exception Error { get;private set; }

        /// <summary>
        /// Attempts to open the com port.  
        /// </summary>
        /// <returns></returns>
        public bool TryOpen(Action<string> readlineAction = null)
        {
            // Cleared on every attempt so Error only reflects this open.
            Error = null;
            
            try
            {
                if (string.IsNullOrWhiteSpace(PortName))
                {
                    throw new ArgumentOutOfRangeException("PortName",  "PortName cannot be null, empty, or whitespace");
                }
                _readLineAction = readlineAction;
                // The MVI-2 link always runs at 115200 baud.
                _port = new SerialPort(PortName, 115200);
                _port.Open();
                // Reset before the reader starts so Close waits for this reader, not a previous
                // one.
                _done = false;
                _tokenSource = new CancellationTokenSource();

                // The reader is started without being awaited; TryOpen returns as soon as the port
                // is open.
                _taskFactory.StartNew(() =>ReadData(_tokenSource.Token), _tokenSource.Token);
            }
            catch (Exception ex)
            {
                // Any failure, including the name check above, is reported through Error and a
                // false return rather than thrown.
                Error = ex;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Close the serial port
        /// </summary>
        public void Close()
        {
            // Throws if the port was never opened, since the token source is only created in
            // TryOpen.
            _tokenSource.Cancel();
            //wait for the reader thread to finish
            int count = 0;
            // Waits at most about 100 ms for the reader; after that the port is closed anyway.
            while (!_done && count< 100)
            {
                //yield
                count++;
                Thread.Sleep(1);
            }
            _port.Close();
        }
        /// <summary>
        /// Returns the state of the port
        /// </summary>
        /// <returns>True if port is open, false otherwise</returns>
        public bool IsOpen()
        {
            return _port.IsOpen;
        }

        /// <summary>
        /// Process exceptions thrown while readong the port
        /// </summary>
        /// <param name="exc">Exception thrown from the port</param>
        private void HandleAppSerialError(IOException exc)
        {
            // Called from the reader, so Close's wait for the reader gives up only on its timeout.
            Close();
            Error = exc;  
        }

        /// <summary>
        /// Add received bytes to internal rx buffer and raise serial data event
        /// </summary>
        /// <param name="received">Bytes received over the port</param>
        private void RaiseAppSerialDataEvent(byte[] received)
        {
            // Received bytes are split into lines on carriage return; text after the last one is
            // kept for the next chunk.
            if (received.Length == 0) return;

            // A multi-byte UTF-8 character split across two reads would decode incorrectly here.
            var line = Encoding.UTF8.GetString(received);
            // A chunk without a carriage return is held until one arrives.
            if (!line.Contains("\r"))
            {
                _responseLine += line;
                return;
            }

            var characters = line.ToCharArray();
            foreach (var character in characters)
            {
                if (character == '\r')
                {
                    // The callback receives the line without its carriage return; it must be set
                    // whenever a carriage return can arrive.
                    _readLineAction.Invoke(_responseLine);
                    _responseLine = string.Empty;
                }
                else
                {
                    _responseLine += character.ToString();
                }
            }
        }

        /// <summary>
        /// Write a command to the port
        /// </summary>
        /// <param name="command">Single command, adds the command to the output queue</param>
        public void Write(string command)
        {
            // Writes to a closed port are dropped silently.
            if (!IsOpen()) return;
            _port.Write(command);
        }
        /// <summary>
        /// Close the port and clean up
        /// </summary>
        public void Dispose()
        {
            // Closes before disposing so the reader is cancelled first.
            Close();
            _port.Dispose();
        }
    }
}
