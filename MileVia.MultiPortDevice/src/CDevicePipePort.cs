using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using MileVia.UtilDebugTracer;
// ReSharper disable once CheckNamespace
namespace MileVia.MultiPortDevice
{
  /// <summary>
  /// This class provides model of device port where a thread is used to handle data sending and receiving.
  /// Required Event signaling loop drive asynchronous I/O operations to and from the port.
  /// </summary>
  public class CDevicePipePort : IDisposable
  {
    #region private variable

    private bool m_Disposed;
    private ManualResetEvent m_EventTermination = new ManualResetEvent(false);
    private Thread m_PortProcessingThread;
    private Thread m_DataProcessingThread;
    private const bool m_bRetryOnCommandTimeout = false;
    private int m_nIdleTimeout = -1;
    readonly string m_strPipeName;
    readonly DebugTracerMask m_DebugDataMask;
    readonly DebugTracerMask m_DebugFuncMask;
    DebugTracer m_DebugTracer;
    MultiPortDevice m_device;
    readonly int m_nPort;
    bool m_bConnected = false;
    CCommandQueue m_commandQueue;
    CCommandQueue m_replyQueue;
    AutoResetEvent m_CommandRepliedEvent = new AutoResetEvent(false);

    #endregion

    #region public function
    /// <summary>
    /// Constructor requires MultiPort object, port name, and port ID number
    /// The Port name is used to connect to every actual peripheral device during the connection handshake.
    /// Port ID number is simply used to identify the port in messages.
    /// </summary>
    /// <param name="device"></param>
    /// <param name="nPort"></param>
    /// <param name="strPortName"></param>
    public CDevicePipePort(MultiPortDevice device, int nPort,               string strPortName)
    {
      m_nPort = nPort;
      m_strPipeName = strPortName;
      m_DebugTracer = device.DebugTracer;
      // The port number doubles as the data trace mask; port 2 is traced as binary. Function
      // tracing always uses mask 6.
      m_DebugDataMask = new DebugTracerMask(nPort);
      if (nPort == 2)
      {
        m_DebugDataMask.Binary = true;
      }
      m_DebugFuncMask = new DebugTracerMask(6);
      m_commandQueue = new CCommandQueue();
      m_replyQueue = new CCommandQueue();
      m_device = device;
    }

    /// <summary>
    /// This destructor will be automatically invoked by the Garbage Collector.
    /// </summary>
    ~CDevicePipePort()
    {
      Dispose(false);
    }

    /// <summary>
    /// This function will cleanup and release the resources used by the port class whenever it is invoked either by calling
    /// Dispose() API explicitely or during Garbage Collection by the system Cleanup function.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
    }

    private void Dispose(bool bExplicit)
    {
	    if (m_Disposed)
      {
        return;
      }

      /* Check if m_EventTermination exists first. */
      if (m_EventTermination != null)
      {
        /* Tell thread to start termination procedure */
        m_EventTermination.Set();

        // The joins are bounded, so Dispose returns after at most about 3 s even if a thread is
        // still running.
        if ((m_PortProcessingThread != null) && m_PortProcessingThread.IsAlive)
          {
            m_PortProcessingThread.Join(2000); /* Wait for the PortProcessingThread to complete shutdown */
            m_PortProcessingThread = null;
        }
        if ((m_DataProcessingThread != null) && m_DataProcessingThread.IsAlive)
        {
          m_DataProcessingThread.Join(1000); /* Wait for the DataProcessingThread to complete shutdown */
          m_DataProcessingThread = null;
        }
        m_EventTermination = null; // Set to null when it is manually disposed.
      }

      // Both threads wait on queue events, so the queues are disposed only after the threads have
      // been told to stop and joined.
      m_commandQueue.Dispose();
      m_commandQueue = null;
      m_replyQueue.Dispose();
      m_replyQueue = null;
      m_Disposed = true;
    }

    /// <summary>
    /// This function will start the port processing and data processing threads, unless they are already running.
    /// </summary>
    public void Connect()
    {
      // Both threads are restarted only when the port thread is not running.
      if ((m_PortProcessingThread == null) || !m_PortProcessingThread.IsAlive)
      {
        // After a previous Disconnect the termination event is still set; without this reset the
        // new threads would exit at once.
        if (m_EventTermination != null)
        {
          m_EventTermination.Reset();
        }
        m_PortProcessingThread = new Thread(PortProcessingThread);
        if (m_PortProcessingThread != null)
        {
          m_PortProcessingThread.Start( this );
        }

        m_DataProcessingThread = new Thread(DataProcessingThread);
        if (m_DataProcessingThread != null)
        {
          m_DataProcessingThread.Start(this);
        }
      }
    }

    /// <summary>
    /// This function will disconnect port from the IO
    /// </summary>
    public void Disconnect()
    {
        if (m_PortProcessingThread != null)
        {
            if (m_PortProcessingThread.IsAlive && (m_EventTermination != null))
            {
                /* Tell thread to start termination procedure */
                m_EventTermination.Set();

                m_PortProcessingThread.Join(5000); /* Wait for the PortProcessingThread to complete shutdown */
                m_PortProcessingThread = null;

                // Connect always starts both threads together, so the data thread exists whenever
                // the port thread was alive. Both threads exit on the same termination event.
                m_DataProcessingThread.Join(1000); /* Wait for the DataProcessingThread to complete shutdown */
                m_DataProcessingThread = null;

                m_DebugTracer.TraceMessage(m_DebugFuncMask, " DevicePort.Disconnect(" + m_strPipeName + ") Done.");
            }
        }
        return ;
    }

    /// <summary>
    /// This callback function is called by the system whenever there is I/O will be done to/from the port
    /// </summary>
    private static void PortProcessingThread(object port)
    {
      CDevicePipePort pipePort = (CDevicePipePort)port;
      if (pipePort != null)
      {
        if (pipePort.IsDebugAvailable())
        {
          pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " PortProcessingThread Started.");
        }

        // The name is turned into a local named-pipe path, and the port thread opens it as a
        // client.
        var strPipeFullName = @"\\.\pipe\" + pipePort.m_strPipeName;

        #region management unit (WaitHandle catogorization)
        // index -- Event object sharing number
        const    int     eventTerminate     = 0;
        const    int     eventConnect       = 1;
        const    int     eventWriteComplete = 2;
        const    int     eventReceive       = 3;
        const    int     eventCommandReply  = 4;
        const    int     eventCommandNQueue = 5;

        // Array initialize, Loop / Synchronous
        AutoResetEvent eventConnectWait =  new AutoResetEvent(true);
        AutoResetEvent eventWriteCompleteWait =  new AutoResetEvent(false);
        AutoResetEvent eventReceiveWait =  new AutoResetEvent(false);
        // The order of this array must match the index constants above. WaitAny returns the lowest
        // index among the signalled handles, so termination always wins, then reconnect, then
        // write completion, then read completion, then reply, then new commands. eventConnectWait
        // starts signalled, so the first pass opens the pipe.
        WaitHandle[] loopWaitHandles =  new WaitHandle[] 
        { pipePort.m_EventTermination, eventConnectWait,  eventWriteCompleteWait,  eventReceiveWait,  pipePort.CommandRepliedEvent,  pipePort.m_commandQueue.QueueNotEmptyEvent};
        // This is the same set without the queue event. While a command is pending, no further
        // command is taken from the queue until its reply arrives or its ReadTimeout elapses.
        WaitHandle[] syncWaitHandles = new WaitHandle[] 
        { pipePort.m_EventTermination, eventConnectWait,  eventWriteCompleteWait,  eventReceiveWait,  pipePort.CommandRepliedEvent};
        //                                  0                   1                   2                   3               4
        #endregion

        #region variable
        SafeFileHandle m_hPipe  = null;
        Stream m_Stream = null;
        byte[] m_arrReadBuffer = new byte[4096];
        IAsyncResult m_iaResultRead = null;
        IAsyncResult m_iaResultWrite = null;
        CCommand pendingCmd = null;

        int m_RxRetry = 0;
        bool nContinue = true;
        int nRetValue = 0;

        int nEmptyReadCount = 0;
        #endregion variable

        while (nContinue)
        {
          try
          {
            #region WaitAny() from WaitHandle
            if (pendingCmd == null)
            {
              nRetValue = WaitHandle.WaitAny(loopWaitHandles);
            }
            else
            {
              if (pipePort.IsDebugAvailable())
              {
                pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " PortProcessingThread still waiting for pending write...");
              }
              // When ReadTimeout elapses with nothing signalled, WaitAny returns
              // WaitHandle.WaitTimeout, which the timeout case below handles. That case is
              // therefore reached only while a command is pending, because the wait on
              // loopWaitHandles has no timeout.
              nRetValue = WaitHandle.WaitAny(syncWaitHandles, pendingCmd.ReadTimeout);
            }
            #endregion

            #region action of signaled kernel object (by returned value)
            switch (nRetValue)
            {
              #region m_EventTermination has been signaled, end the thread.
              case (eventTerminate):
                if (pipePort.IsDebugAvailable())
                {
                  pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " PortProcessingThread terminating...");
                }
                try
                {
                  // The pipe handle is closed here only when a stream exists, but the handle
                  // reference is always cleared.
                  if (m_Stream != null)
                  {
                    m_Stream.Flush();
                    m_Stream.Close();
                    m_Stream.Dispose();
                    m_Stream = null;
                    if (m_hPipe != null)
                    {
                      m_hPipe.Close();
                      m_hPipe.Dispose();
                    }
                  }
                }
                finally
                {
                  m_hPipe = null;
                }
                // Marking the port disconnected makes AddToCommandQueue reject commands after
                // shutdown.
                pipePort.IsConnected = false;
                nContinue = false;
                break;
              #endregion

              #region connect kernel object has been signaled
              case (eventConnect):
                // The port is marked disconnected first so that AddToCommandQueue rejects new
                // commands while the pipe is being reopened.
                pipePort.IsConnected = false;
                if (m_Stream != null)
                {
                  m_Stream.Flush();
                  m_Stream.Close();
                  m_Stream.Dispose();
                  m_Stream = null;
                  try
                  {
                    try
                    {
                      if (m_hPipe != null)
                      {
                        m_hPipe.Close();
                        m_hPipe.Dispose();
                      }
                    }
                    catch (Exception)
                    {
                    }                                  
                  }
                  finally
                  {
                    m_hPipe = null;
                  }

                  try
                  {
                    if (pipePort.IsDebugAvailable())
                    {
                      pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " Disconnected!");
                    }
                    // OnConnectLost is raised only when a stream existed before, so an open
                    // attempt that fails, including the first one, raises nothing.
                    if (pipePort.m_device.Ready && (pipePort.OnConnectLost != null))
                    {
                      pipePort.OnConnectLost(pipePort.Port);
                    }
                  }
                  catch (NullReferenceException e)
                  {
                    // Timer's cleanup might cause this exception; ignore
                  }
                }

                // Explicit Method, Open handle per Read, Write
                m_hPipe = new SafeFileHandle(NativePipeApi.OpenPipe(
                  strPipeFullName,          // pipe name 
                  0xC0000000,               // read and write access 
                  0,                              // no sharing 
                  IntPtr.Zero,        // default security attributes
                  3,                        // opens existing pipe 
                  0x40000080,               // normal attributes, overlapped I/O 
                  IntPtr.Zero),true);         // no template file 

                if ( (m_hPipe == null) || m_hPipe.IsInvalid)
                {
                  int hr = Marshal.GetHRForLastWin32Error(); // Get the exception out.
                }
                else
                {
                  m_Stream = NativePipeApi.OpenStream(m_hPipe);
                  pipePort.IsConnected = true;
                  // Commands queued before this connection are discarded on every successful open.
                  pipePort.m_commandQueue.RemoveAll();
                }

                // After a failed open, the thread waits up to 1000 ms and then retries. If
                // termination is signalled during the wait, the retry is not armed, and the next
                // WaitAny returns the termination index because that event stays set.
                if (m_Stream == null)
                {
                  // Open failure, have short wait
                  if (pipePort.m_EventTermination.WaitOne(1000, false))
                  {
                    // Doing termination, no need to signal connection event
                  }
                  else
                  {
                    eventConnectWait.Set(); // trigger connection event
                  }
                }
                else
                {
                  // Open success, cancel recovery time
                  m_iaResultWrite = null;
                  // Clearing pendingCmd returns the loop to loopWaitHandles, so sending resumes
                  // with the next queued command.
                  pendingCmd = null;
                  if (pipePort.IsDebugAvailable())
                  {
                    pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " Purging previous pending write.");
                  }

                  #region Connected event
                  try
                  {
                    if (pipePort.IsDebugAvailable())
                    {
                      pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " Connected!");
                    }
                    if (pipePort.OnConnect != null)
                    {
                      pipePort.OnConnect(pipePort.Port, pipePort.m_strPipeName);
                    }
                  }
                  catch (Exception ex)
                  {
                    pipePort.m_DebugTracer.TraceMessage(pipePort.DebugDataMask, string.Format("Exception on {0}.{1} Connection Retry: {2} ", pipePort.m_strPipeName, pipePort.Port, ex.Message));
                    Thread.Sleep(100);
                    if (!(ex is NullReferenceException)) // Timer's cleanup might cause this exception; ignore
                    {
                      // A rethrow skips the BeginRead below. The outer catch then waits 75 ms and
                      // signals a reconnect.
                      throw;
                    }
                  }
                  #endregion

                  try
                  {
                    // A completion signal left from the previous stream is dropped here, so the
                    // first read on the new stream is not ended too early.
                    eventReceiveWait.Reset();
                    m_iaResultRead = m_Stream.BeginRead(m_arrReadBuffer, 0, m_arrReadBuffer.Length, pipePort.SignalIOCompletionCallback, eventReceiveWait);
                    nEmptyReadCount = 0;
                  }
                  catch (Exception ex)
                  {
                    pipePort.m_DebugTracer.TraceMessage(pipePort.DebugDataMask, string.Format("Exception on {0}.{1} BeginRead: {2} ", pipePort.m_strPipeName, pipePort.Port, ex.Message));
                    Thread.Sleep(100);
                    if (!(ex is NullReferenceException)) // Timer's cleanup might cause this exception; ignore
                    {
                      throw;
                    }
                  }
                }
                break;
              #endregion

              #region overlapped write complete, reset write variables
              case (eventWriteComplete):
                if (pipePort.IsDebugAvailable())
                {
                  pipePort.m_DebugTracer.TraceMessage(pipePort.DebugDataMask, pipePort.m_strPipeName + " PortProcessingThread WriteIO completed"); 
                }

                if (m_iaResultWrite != null)
                {
                  // A completed write also resets the empty-read counter.
                  nEmptyReadCount = 0;
                  try
                  {
                    m_Stream.EndWrite(m_iaResultWrite);
                  }
                  catch (IOException ex)
                  {
                    // EndWrite() throws and IO error, Drive reconnect
                    eventConnectWait.Set();
                    if (pipePort.IsDebugAvailable())
                    {
                      pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, "Write IO failure, reconnecting. " + ex.Message);
                    }
                  }
                  m_iaResultWrite = null;
                }
                break;

              #endregion

              #region Overlapped Read complete
              case (eventReceive):
                if (pipePort.IsDebugAvailable())
                {
                  pipePort.m_DebugTracer.TraceMessage(pipePort.DebugDataMask, pipePort.m_strPipeName + " PortProcessingThread ReadIO completed"); 
                }

                // A stale signal whose read has not actually finished is ignored, and the read
                // stays outstanding.
                if ((m_iaResultRead != null) && m_iaResultRead.IsCompleted )
                {
                  int nBytesTransferred = 0;
                  bool bContinue = true;
                  try
                  {
                    nBytesTransferred = m_Stream.EndRead(m_iaResultRead);
                  }
                  catch (IOException ex)
                  {
                    bContinue = false;
                    eventConnectWait.Set();  // event attempt to re-connect
                    if (pipePort.IsDebugAvailable())
                    {
                      pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, "Read IO failure, reconnecting. " + ex.Message);
                    }
                    m_iaResultRead = null;
                  }

                  if (bContinue)
                  {
                    if (nBytesTransferred > 0)
                    {
                      nEmptyReadCount = 0;
                      if (pipePort.IsDebugAvailable())
                      {
                      int cmdQueueCount = pipePort.m_commandQueue.Count;
                      string debugMsg = string.Format("Recv[{0:0},{1:00000},#Cmd={2}]", pipePort.Port, nBytesTransferred, cmdQueueCount);
                      pipePort.m_DebugTracer.TraceMessage(pipePort.DebugDataMask, debugMsg, m_arrReadBuffer, nBytesTransferred);
                      }
                    }
                    else // nBytesTransferred==0
                    {
                      // Up to 10 zero-byte reads in a row are tolerated; the 11th forces a
                      // reconnect. The counter is reset by any non-empty read, by a completed
                      // write and by a new connection.
                      if (++nEmptyReadCount > 10)  // too many read error, force reconnect
                      {
                        eventConnectWait.Set();
                        if (pipePort.IsDebugAvailable())
                        {
                          pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " Read IO abandoned.");
                        }
                        m_iaResultRead = null;
                        break;
                      }
                      else
                      {
                        if (pipePort.IsDebugAvailable())
                        {
                          pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + nEmptyReadCount.ToString() + "th empty read");
                        }
                      }
                    }
                    try
                    {
                      // Every completed read is queued, even a zero-byte one, and tagged with the
                      // command in flight, which may be null. The data thread uses the tag to
                      // decide whether to release the pending command.
                      pipePort.m_replyQueue.PushToEnd(new CPacket(pendingCmd, ref m_arrReadBuffer, nBytesTransferred));

                      // port read next
                      m_iaResultRead = m_Stream.BeginRead(m_arrReadBuffer, 0, m_arrReadBuffer.Length, pipePort.SignalIOCompletionCallback, eventReceiveWait); 
                    }
                    catch (IOException ex)
                    {
                      bContinue = false;
                      eventConnectWait.Set();
                      if (pipePort.IsDebugAvailable())
                      {
                        pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, "Read IO failure, reconnecting. " + ex.Message);
                      }
                      m_iaResultRead = null;
                    }
                  }
                }
                break;
              #endregion

              #region m_eventCommandRepliedSended
              case (eventCommandReply):
                // The data thread sets CommandRepliedEvent when a handler marks a command
                // completed. The IsCompleted check keeps a signal meant for an earlier command
                // from releasing the current one.
                if ((pendingCmd != null) && pendingCmd.IsCompleted) // Synchronous mode
                {
                  pendingCmd = null;
                  m_RxRetry = 0;
                }
                break;
              #endregion

              #region Write Send
              case (eventCommandNQueue):
                if (pipePort.IsDebugAvailable())
                {
                  pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " PortProcessingThread Write Ready");
                }

        
                // When a write cannot be started, the thread waits up to 1 s, returning early only
                // on termination, before it looks at the queue event again.
                if ((m_iaResultWrite == null) && (m_Stream != null) && pipePort.IsConnected)
                {
                  if ((pendingCmd == null) || pendingCmd.IsCompleted  )
                  {
                    if (pipePort.IsDebugAvailable())
                    {
                      pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " PortProcessingThread Sending next ...");
                    }
                    pendingCmd = pipePort.m_commandQueue.PopFromTop(); // treated as pendingCmd
                    // A popped command with zero length is not written but still remains
                    // pendingCmd, so the next wait uses its ReadTimeout.
                    if ((pendingCmd != null) && (pendingCmd.CommandLength > 0) )
                    {
                      string debugMsg;
                      if (pipePort.IsDebugAvailable())
                      {
                        debugMsg = string.Format("Send<[{0:0},{1:00000},TO={2}]", pipePort.Port, pendingCmd.CommandLength, pendingCmd.ReadTimeout);
                        pipePort.m_DebugTracer.TraceMessage(pipePort.DebugDataMask, debugMsg, pendingCmd.CommandBytes, pendingCmd.CommandLength);
                      }

                      // A reply signal left over from an earlier command must not release this
                      // one, so the event is cleared before the write starts.
                      pipePort.CommandRepliedEvent.Reset();
                      // eventWriteCompleteWait is passed as the async state, so write completion
                      // arrives through the eventWriteComplete case.
                      m_iaResultWrite = m_Stream.BeginWrite(pendingCmd.CommandBytes, 0,  pendingCmd.CommandLength, pipePort.SignalIOCompletionCallback, eventWriteCompleteWait );
                      if (pipePort.IsDebugAvailable())
                      {
                        string debugMsg2 = string.Format("Send>[{0:0},{1:00000},TO={2}]",pipePort.Port, pendingCmd.CommandLength, pendingCmd.ReadTimeout );
                        pipePort.m_DebugTracer.TraceMessage(pipePort.DebugDataMask, debugMsg2, pendingCmd.CommandBytes, pendingCmd.CommandLength);
                      }
                    }
                  }
                }
                else
                {
                  pipePort.m_EventTermination.WaitOne(1000, false);
                }
                break;

              #endregion

              #region Timeout
              case(WaitHandle.WaitTimeout):
                if (pipePort.IsDebugAvailable())
                {
                  pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " PortProcessingThread Timeout Retry=" + (m_RxRetry + 1).ToString());
                }

                if (pendingCmd != null)
                {
                  // Only asynchronous commands are marked completed with an empty reply and
                  // reported through OnCommunicationTimeOut. Synchronous commands are simply
                  // dropped from pendingCmd.
                  if (!pendingCmd.IsSynchronous && !pendingCmd.IsCompleted)
                  {
                    pendingCmd.IsCompleted = true;
                    pendingCmd.ReplyString = ""; 
                    if (pipePort.m_device.Ready && (pipePort.OnCommunicationTimeOut != null))
                    {
                      pipePort.OnCommunicationTimeOut(pipePort.Port, pendingCmd);
                    }
                  }

                  // This path reports a lost connection followed by a new one without reopening
                  // the pipe; the stream and its outstanding read stay as they are. Ready is
                  // cleared, so OnConnectLost fires only while Ready is still true.
                  if (pendingCmd.DisconnectOnTimeout)
                  {
                    pipePort.IsConnected = false;
                    try
                    {
                      if (pipePort.IsDebugAvailable())
                      {
                        pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " Disconnected!");
                      }
                      if (pipePort.m_device.Ready)
                      {
                        pipePort.m_device.Ready = false;
                        if (pipePort.OnConnectLost != null)
                        {
                          pipePort.OnConnectLost(pipePort.Port);
                        }
                      }
                    }
                    catch (NullReferenceException e)
                    {
                      // Timer's cleanup might cause this exception; ignore
                    }
                    pipePort.m_commandQueue.RemoveAll();  // need to do it before setting IsConnected;
                                                      // otherwise recived packet will overwrite pendingCmd
                    pipePort.IsConnected = true;
                    try
                    {
                      if (pipePort.IsDebugAvailable())
                      {
                        pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " Connected!");
                      }
                      if ((pipePort.OnConnect) != null)
                      {
                        pipePort.OnConnect(pipePort.Port, pipePort.m_strPipeName);
                      }
                    }
                    catch (NullReferenceException e)
                    {
                      // Timer's cleanup might cause this exception; ignore
                    }
                    pendingCmd = null;
                  }
                  
                  else
                  {
                    /* Cancel any existing pending command */
                    pendingCmd = null;
                  }
                }

                /* Cancel any existing pending overlapped write */
                if (m_iaResultWrite != null)
                {
                  if (pipePort.IsDebugAvailable())
                  {
                    pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " Ignoring previous overlapped write");
                  }
                  // The write result is dropped without EndWrite so that the next queued command
                  // can be sent. A late completion then finds m_iaResultWrite null and does
                  // nothing.
                  m_iaResultWrite = null;
                }
                m_RxRetry = 0;
                break;
              #endregion
            }
            #endregion

            /* Release cpu resources yield to other thread before checking for next circle */
            Thread.Sleep(0);
          }
          catch (Exception exception)
          {
            // Any unhandled exception in one pass is logged and followed by a reconnect, so the
            // loop keeps running until termination is signalled.
            pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, 
              $"{exception.GetType().ToString()} in device {pipePort.m_strPipeName}.{pipePort.Port} on handle {nRetValue}: {exception.Message}");
            Thread.Sleep(75);
            eventConnectWait.Set(); // restart connect
          }
        }
      }
      /* Signal the port thread terminated */
      if (pipePort.IsDebugAvailable())
      {
        pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, pipePort.m_strPipeName + " PortProcessingThread terminated.");
      }
    }



    /// <summary>
    /// This callback manages process returned data
    /// </summary>
    /// <param name="obj"></param>
    private static void DataProcessingThread(object obj)
    {
      CDevicePipePort pipePort = (CDevicePipePort)obj;

      if (pipePort != null)
      {
        WaitHandle[] hDataProcessingThreadHandles = new WaitHandle[] 
        { 
          pipePort.m_EventTermination,
          pipePort.m_replyQueue.QueueNotEmptyEvent
        };
        string strLogPrefix = pipePort.m_strPipeName + " ";
        if (pipePort.IsDebugAvailable())
        {
          pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, strLogPrefix + "DataProcessingThread Started.");
        }
        int nIdleCounter = 0;
        bool nContinue = true;
        while (nContinue)
        {
          int nRetValue;
          // IdleTimeout is in milliseconds; the default of -1 waits without limit, so
          // OnIdleTimeout never fires. For example, with 5000 a connected port with no received
          // packet for 5 s raises one idle event.
          nRetValue = WaitHandle.WaitAny(hDataProcessingThreadHandles, pipePort.IdleTimeout);
          switch (nRetValue)
          {
            case 0: // close signal
              if (pipePort.IsDebugAvailable())
              {
                pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, strLogPrefix + "DataProcessingThread terminating...");
              }
              nContinue = false;
              break;

            // One packet is handled per signal; the logged count includes the packet being
            // processed.
            case 1: // Received Data Arrival Event
              pipePort.m_DebugTracer.TraceMessage(pipePort.DebugDataMask, strLogPrefix + string.Format("DataProcessingThread Processing packet, count={0} (current one included)",  pipePort.m_replyQueue.Count));
              CPacket pkt = (CPacket)pipePort.m_replyQueue.PopFromTop();
              if (pipePort.OnProcessPortData != null)
              {
                if (pkt != null)
                {
                  pipePort.OnProcessPortData(pipePort.Port, pkt);
                  // This is the only place that releases the port thread's wait on a pending
                  // command before its ReadTimeout. It happens only if the OnProcessPortData
                  // handler set IsCompleted on the command.
                  if(pkt.Command != null && pkt.Command.IsCompleted)
                  {
                    pipePort.CommandRepliedEvent.Set();
                  }
                }
              }
              pkt = null;
              break;

            case WaitHandle.WaitTimeout: // device idle timeout
              if ((pipePort.OnIdleTimeout != null) && (pipePort.IsConnected))
              {
                // The trace mask here is fixed at 11, separate from the port's data and function
                // masks.
                pipePort.m_DebugTracer.TraceMessage(new DebugTracerMask(11), strLogPrefix + string.Format("DataProcessingThread IdleTimeOut({0})...",nIdleCounter));
                // nIdleCounter is never reset, so it counts idle periods since the thread started,
                // not consecutive ones.
                pipePort.OnIdleTimeout(nIdleCounter++);
              }

              break;
          } /* End of switch condition */

          /* Release cpu resources yield to other thread before checking for next circle */
          Thread.Sleep(0);
        }
        if (pipePort.IsDebugAvailable())
        {
          pipePort.m_DebugTracer.TraceMessage(pipePort.m_DebugFuncMask, strLogPrefix + "DataProcessingThread Terminated.");
        }
      }
    }
    /// <summary>
    /// Callback delegate for connection establish
    /// </summary>
    /// <param name="nPort"></param>
    /// <param name="strName"></param>
    public delegate void ConnectionCallback(int nPort, string strName);

    /// <summary>
    /// Callback delegate for connection break
    /// </summary>
    /// <param name="nPort"></param>
    public delegate void DisconnectCallback(int nPort);

    /// <summary>
    /// Callback delegate for device idle time-out
    /// </summary>
    /// <param name="nIdleCount"></param>
    public delegate void IdleTimeoutCallback(
      // ReSharper disable once UnusedParameter.Global
      int nIdleCount);

    /// <summary>
    /// Callback delegate for process device data send from device
    /// </summary>
    /// <param name="nPort"></param>
    /// <param name="pkt"></param>
    public delegate void ProcessDataCallback(int nPort,  CPacket pkt);

    /// <summary>
    /// Callback delegate for command reply time-out
    /// </summary>
    /// <param name="nPort"></param>
    /// <param name="cmd"></param>
    public delegate void CommunicationTimeoutCallback(int nPort, CCommand cmd);

    /// <summary>
    /// Callback delegate for event connection establish
    /// </summary>

    public event ConnectionCallback OnConnect;
    /// <summary>
    /// Callback delegate for event connection break
    /// </summary>

    public event DisconnectCallback OnConnectLost;
    /// <summary>
    /// Callback delegate for event device idle time-out
    /// </summary>

    public event IdleTimeoutCallback OnIdleTimeout;
    /// <summary>
    /// Callback delegate for event process device data
    /// </summary>

    public event ProcessDataCallback OnProcessPortData;
    /// <summary>
    /// Callback delegate for event command reply time-out
    /// </summary>

    public event CommunicationTimeoutCallback OnCommunicationTimeOut;
    /// <summary>
    /// Callback delegate for event command retry
    /// </summary>

    public event CommunicationTimeoutCallback OnCommunicationRetry;

    /// <summary>
    /// Call back for I/O operation is completed
    /// </summary>
    /// <param name="ar"></param>
    private void SignalIOCompletionCallback(IAsyncResult ar)
    {
      /* Signal WaitAny in PortProcessingThread routine to check its status */
      var awSignal = (AutoResetEvent)ar.AsyncState;
      // AsyncState is the AutoResetEvent handed to BeginRead or BeginWrite, which tells the port
      // thread which case to run.
      if (awSignal != null)
      {
        awSignal.Set();
      }
    }

    /// <summary>
    /// Port Name
    /// </summary>
    public string PipeName
    {
      get { return m_strPipeName; }
    }

    /// <summary>
    /// Debug Data Mask
    /// </summary>
    public DebugTracerMask DebugDataMask
    {
      get { return m_DebugDataMask; }
    }

    /// <summary>
    /// Debug Function Mask
    /// </summary>
    public DebugTracerMask DebugFuncMask
    {
      get { return m_DebugFuncMask; }
    }

    /// <summary>
    /// Returns true if debug data is available
    /// </summary>
    /// <returns></returns>
    private bool IsDebugAvailable()
    {
      return (m_DebugTracer != null);
    }

    /// <summary>
    /// Port Number
    /// </summary>
    public int Port
    {
      get { return m_nPort; }
    }

    /// <summary>
    /// IdleTimeOut
    /// </summary>
    public int IdleTimeout
    {
      get { return m_nIdleTimeout; }
      set { m_nIdleTimeout = value; }
    }

    /// <summary>
    /// Returns true if device port is connecte
    /// </summary>
    public bool IsConnected
    { 
      get { return m_bConnected; }
      private set
      {
        m_bConnected = value;
      }
    }

    /// <summary>
    /// Add commmand to port command queue
    /// </summary>
    /// <param name="cmd"></param>
    public int AddToCommandQueue(CCommand cmd)
    {
      // Commands are accepted only while connected; -1 means the command was not queued. Otherwise
      // the result of PushToEnd is returned.
      if (IsConnected == true)
      {
        return m_commandQueue.PushToEnd(cmd);
      }
      return -1;
    }

    protected AutoResetEvent CommandRepliedEvent
    {
      get { return m_CommandRepliedEvent; }
    }

    #endregion
  }
}
