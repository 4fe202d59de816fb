/*
 * Runs a background trace logger: callers queue timestamped messages, with an optional byte dump,
 * and one worker thread writes each to a log file, a display window, or both, as the master mask
 * allows. The worker waits on three events: termination, option change, and queue not empty. It
 * reopens or closes its outputs whenever the mask changes. Begin must run before TraceMessage
 * accepts anything, and Terminate or Dispose signals the worker and joins it. The display window's
 * position and size are loaded from, and saved to, HKLM under RegistryPath.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using Microsoft.Win32;

namespace MileVia.UtilDebugTracer
{
    public sealed class DebugTracer : IDisposable
    {
        /// <summary>
        /// Set at the end of every Dispose call, so a second Dispose or the finalizer does not
        /// signal or join the worker again.
        /// </summary>
        private bool m_disposed = false;

        // Message process thread
        private Thread m_MessageProcessThread = null;

        // Maximum log file size
        private uint m_nLogFileSize = 10;

        // Log file name
        private string m_strLogFileName;

        // Queue of trace messages
        private Queue m_DebugMessageQueue;
        /// <summary>
        /// Only the worker checks this limit, not the producers; when the queue is longer, its
        /// contents are dropped and replaced by one notice.
        /// </summary>
        private const int m_maxQueueSize = 10000;

        // Terminate the process thread
        private ManualResetEvent m_ThreadTerminationEvent = new ManualResetEvent(false);

        // A debug option is changed
        private AutoResetEvent m_DebugOptionChanged = new AutoResetEvent(false);

        // Mask information
        private DebugTracerMask m_masterDebugMask = new DebugTracerMask(false);

        // Tracing window information
        private string m_strWindowCaption;

        // Debug Window
        private Point m_WindowLocation = new Point(0, 0);
        /// <summary>
        /// Matches the 500 by 500 defaults used when the registry has no stored size.
        /// </summary>
        private System.Drawing.Size m_WindowSize = new System.Drawing.Size(500, 500);

        // The entry is registered at a specific location
        private string m_strRegistryPath;

        // This object sets, when the output buffer has any value
        private ManualResetEvent m_DebugMessageQueueFilledEvent = new ManualResetEvent(false);

        public DebugTracer()
        {
            // The synchronized wrapper covers single calls; compound steps such as enqueue, count
            // and signal still lock SyncRoot.
            Queue myQueue = new Queue();
            m_DebugMessageQueue = Queue.Synchronized(myQueue);
        }

        ~DebugTracer()
        {
            // Takes the same path as Dispose: it signals the worker and joins it.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool bAbsolute)
        {
            if (m_disposed == false)
            {
                // Dispose does the same work whatever the flag; if the worker is alive, it sets
                // the termination event and blocks until the thread exits.
                if (m_MessageProcessThread != null)
                {
                    // Signal the process thread to terminate
                    m_ThreadTerminationEvent.Set();

                    // Waits for the process thread to terminate
                    m_MessageProcessThread.Join();
                    m_MessageProcessThread = null;
                }

                // After disposal the size limit is zero.
                m_nLogFileSize = 0;
            }
            m_disposed = true;
        }

        public bool Begin()
        {
            // Starts a worker only when none is alive, so repeated calls never create a second
            // thread; the method returns true in every case.
            if (m_MessageProcessThread == null || !m_MessageProcessThread.IsAlive)
            {
                // A Terminate before this left the termination event set
                m_ThreadTerminationEvent.Reset();
                m_MessageProcessThread = new Thread(new ParameterizedThreadStart(MessageProcessThread));
                // The thread procedure is static, so the instance travels as the start parameter.
                m_MessageProcessThread.Start(this);
            }
            return true;
        }

        /// <summary>
        /// Stops the worker as Dispose does but leaves the tracer usable; a later Begin resets the
        /// event and starts a new thread.
        /// </summary>
        public void Terminate()
        {
            if (m_MessageProcessThread != null)
            {
                if (m_MessageProcessThread.IsAlive)
                {
                    m_ThreadTerminationEvent.Set();
                    m_MessageProcessThread.Join();
                }
                m_MessageProcessThread = null;
            }
        }

        public void TraceMessage(DebugTracerMask mask, string strDebugMessage)
        {
            // The message is dropped without notice unless the worker is running, both masks have
            // a bit set, and the master mask lets this mask log or show.
            if (m_MessageProcessThread != null && m_MessageProcessThread.IsAlive &&
                mask.Any() && m_masterDebugMask != null && m_masterDebugMask.Any())
            {
                if (DebugTracerMask.IsLog(m_masterDebugMask, mask) || DebugTracerMask.IsShow(m_masterDebugMask, mask))
                {
                    DebugMessage newMessage = new DebugMessage();
                    if (newMessage != null)
                    {
                        // The mask is copied, so later changes by the caller do not affect a
                        // message already queued.
                        newMessage.Mask = new DebugTracerMask(mask);
                        // The timestamp is taken when the call is made, so time spent in the queue
                        // does not shift it.
                        string strTimeStamp = System.DateTime.Now.ToString(@"MM/dd HH:mm:sss:fff");
                        newMessage.Message = '[' + strTimeStamp + ']' + ' ' + strDebugMessage;
                        PostToMessageQueue(newMessage);
                    }
                }
            }
        }
        /// <summary>
        /// Like the plain overload, but it appends a dump of at most the smaller of nDebugSize, the
        /// array length and both masks' MaxLogLength. For example, nDebugSize 100, a 64-byte array
        /// and a limit of 32 dump 32 bytes and add " ~more~", because 64 &gt; 32.
        /// </summary>
        public void TraceMessage(DebugTracerMask mask, string strDebugMessage, byte[] aData, int nDebugSize)
        {
            if (m_MessageProcessThread != null && m_MessageProcessThread.IsAlive &&
                mask.Any() && m_masterDebugMask != null && m_masterDebugMask.Any())
            {
                if (DebugTracerMask.IsLog(m_masterDebugMask, mask) || DebugTracerMask.IsShow(m_masterDebugMask, mask))
                {
                    DebugMessage newMessage = new DebugMessage();
                    if (newMessage != null)
                    {
                        newMessage.Mask = new DebugTracerMask(mask);

                        string strTimeStamp = System.DateTime.Now.ToString(@"MM/dd HH:mm:sss:fff");
                        newMessage.Message = '[' + strTimeStamp + ']' + ' ' + strDebugMessage;

                        StringBuilder strBuilder = new StringBuilder();
                        // With this leading space and one space before each byte, bytes 'A' then
                        // 0x01 add "  A 01" to the message.
                        strBuilder.Append(' ');

                        int nSize = Math.Min(nDebugSize, aData.GetLength(0)); // size to dump.
                        int nMaxLogLength = Math.Min(mask.MaxLogLength, m_masterDebugMask.MaxLogLength); // Maximium log length.
                        for (int i = 0; i < Math.Min(nMaxLogLength, nSize); i++)
                        {
                            // Casting a byte to char gives a code point from U+0000 to U+00FF, so
                            // the Char tests see Latin-1 characters.
                            char c = (char)aData[i];
                            strBuilder.Append(' ');

                            // In text mode, letters, digits and punctuation print as themselves;
                            // in binary mode every byte becomes two hex digits.
                            if (mask.Binary == false)
                            {
                                if (Char.IsLetterOrDigit(c) || Char.IsNumber(c) || Char.IsPunctuation(c))
                                {
                                    strBuilder.Append(c);
                                    continue;
                                }
                            }

                            // Whitespace that is not a control character, such as 0x20, shows as
                            // ".."; control whitespace such as tab or newline falls through to
                            // hex, so the line never breaks.
                            if (mask.Binary == false && Char.IsWhiteSpace(c) && Char.IsControl(c) == false)
                            {
                                strBuilder.Append("..");
                            }
                            else
                            {
                                strBuilder.AppendFormat(@"{0:X2}", aData[i]);
                            }
                        }

                        // Compares against the log-length limit only, so a dump cut short because
                        // nDebugSize exceeds the array length gets no marker.
                        if (nSize > nMaxLogLength)
                        {
                            strBuilder.Append(" ~more~");
                        }

                        newMessage.Message += strBuilder.ToString();

                        PostToMessageQueue(newMessage);
                    }
                }
            }
        }

        #region Debug Tracer option manipulation
        /// <summary>
        /// The worker reads this only when it opens a log; while a log is open, changing it has no
        /// effect until logging is turned off and back on.
        /// </summary>
        public string LogFileName { set { m_strLogFileName = value; } get { return m_strLogFileName; } }

        public uint MaxLogFileSize { set { m_nLogFileSize = value; } get { return m_nLogFileSize; } }

        /// <summary>
        /// Setting the mask wakes the worker to open or close outputs; changing the returned
        /// instance in place sends no signal, so call UpdateTracer after doing so.
        /// </summary>
        public DebugTracerMask Mask
        {
            set
            {
                m_masterDebugMask = value;
                m_DebugOptionChanged.Set();
            }
            get { return m_masterDebugMask; }
        }

        /// <summary>
        /// Touched only by the worker and by UpdateRegistry, which loads and saves these bounds.
        /// </summary>
        private Point WindowLocation { set { m_WindowLocation = value; } get { return m_WindowLocation; } }
        private System.Drawing.Size WindowSize { set { m_WindowSize = value; } get { return m_WindowSize; } }
        public string WindowCaption { set { m_strWindowCaption = value; } get { return m_strWindowCaption; } }
        public string RegistryPath { set { m_strRegistryPath = value; } get { return m_strRegistryPath; } }
        /// <summary>
        /// Forces one Update pass on the worker, for example after LogFileName or the mask object
        /// changes.
        /// </summary>
        public void UpdateTracer()
        {
            m_DebugOptionChanged.Set();
        }
        #endregion
        #region debug message queue manipulation
        private int GetQueueSize()
        {
            int nSize = 0;
            lock (m_DebugMessageQueue.SyncRoot)
            {
                nSize = m_DebugMessageQueue.Count;
            }
            return nSize;
        }

        private void ClearQueue()
        {
            lock (m_DebugMessageQueue.SyncRoot)
            {
                m_DebugMessageQueue.Clear();
            }
        }

        /// <summary>
        /// Enqueue, count and event set happen under one lock, so the worker's reset in
        /// PopFromMessageQueue cannot fall between them and lose the wake-up. Returns the queue
        /// length after adding.
        /// </summary>
        private uint PostToMessageQueue(DebugMessage strMessage)
        {
            uint nQueueSize = 0;

            lock (m_DebugMessageQueue.SyncRoot)
            {
                // Add a message to the message queue
                m_DebugMessageQueue.Enqueue(strMessage);
                nQueueSize = Convert.ToUInt32(m_DebugMessageQueue.Count);
                m_DebugMessageQueueFilledEvent.Set();
            }

            return nQueueSize;
        }

        /// <summary>
        /// Dequeues at most one message and leaves the ref unchanged, returning false, when the
        /// queue is empty.
        /// </summary>
        private bool PopFromMessageQueue(ref DebugMessage strTopMessage)
        {
            bool bRetVal = false;
            // Poll the messages from the queue
            lock (m_DebugMessageQueue.SyncRoot)
            {
                if (m_DebugMessageQueue.Count > 0)
                {
                    strTopMessage = (DebugMessage)m_DebugMessageQueue.Dequeue();
                    bRetVal = true;
                }

                // The reset happens inside the same lock as the dequeue, so a message posted at
                // the same moment either lands before this check or sets the event again
                // afterwards.
                if (m_DebugMessageQueue.Count == 0)
                {
                    m_DebugMessageQueueFilledEvent.Reset();
                }
            }

            return bRetVal;
        }
        #endregion

        /// <summary>
        /// Worker loop: each wake-up handles exactly one event, and the thread ends only after the
        /// termination case closes the log and the display.
        /// </summary>
        static void MessageProcessThread(object obj)
        {
            DebugTracer tracer = (DebugTracer)obj;
            if (tracer != null)
            {
                // The event list
                WaitHandle[] WaitingEvents ={tracer.m_ThreadTerminationEvent,
                                                tracer.m_DebugOptionChanged,
                                                tracer.m_DebugMessageQueueFilledEvent };

                StreamWriter logFile = null;
                bool bKeepRunning = true;

                // The first message
                DebugMessage strMessage = null;

                DebugTracerFormThread displayFormThread = null;
                // Pre-signalled so the first pass runs Update and opens the outputs the current
                // mask asks for.
                tracer.m_DebugOptionChanged.Set();

                uint nLogFlushCounter = 0;
                // Main Trace Message Process Loop
                while (bKeepRunning)
                {
                    // Messages still queued when termination is signalled are not written, because
                    // index 0 takes priority.
                    int nFiredEvent = WaitHandle.WaitAny(WaitingEvents);
                    switch (nFiredEvent)
                    {
                        // The event to terminate the thread
                        case 0:
                            if (logFile != null)
                            {
                                logFile.WriteLine(@"------------------ End of Log --------------");
                                logFile.Close();
                                logFile = null;
                            }

                            // Window geometry is saved to the registry only when a display is
                            // active and visible at shutdown.
                            if (displayFormThread != null && displayFormThread.ActiveAndVisible)
                            {
                                tracer.WindowLocation = displayFormThread.DisplayWindow.Location;
                                tracer.WindowSize = displayFormThread.DisplayWindow.Size;
                                tracer.UpdateRegistry(true);
                                displayFormThread.Terminate();
                                displayFormThread = null;
                            }

                            bKeepRunning = false;
                            break;
                        // A debug option is changed
                        case 1:
                            tracer.Update(ref logFile, ref displayFormThread);
                            break;

                        // There is a debug message to print
                        case 2:
                            // Counts message wake-ups, not writes, and drives the flush every
                            // tenth wake-up.
                            ++nLogFlushCounter;
                            // The notice posted after the clear keeps the event set, so the worker
                            // pops it on this same pass.
                            if (tracer.GetQueueSize() > m_maxQueueSize)
                            {
                                tracer.ClearQueue();

                                DebugMessage newMessage = new DebugMessage();
                                newMessage.Mask = new DebugTracerMask(true);
                                newMessage.Message = "Number of messages has exceeded the maximum limit (" + m_maxQueueSize.ToString() + "). Clearing queue.";
                                tracer.PostToMessageQueue(newMessage);
                            }
                            if (tracer.PopFromMessageQueue(ref strMessage))
                            {
                                if (strMessage != null)
                                {
                                    if (logFile != null && DebugTracerMask.IsLog(tracer.m_masterDebugMask, strMessage.Mask))
                                    {
                                        // The log file size limit
                                        if ((int)logFile.BaseStream.Length > tracer.MaxLogFileSize)
                                        {
                                            tracer.BackupAndReopenLogFile(ref logFile);
                                        }
                                        logFile.WriteLine(strMessage.Message);
                                        // Up to nine messages can sit in the writer's buffer until
                                        // the next flush or close.
                                        if (nLogFlushCounter % 10 == 0)
                                        {
                                            logFile.Flush();
                                        }
                                    }

                                    // Check if there is an active display
                                    if (displayFormThread != null && displayFormThread.ActiveAndVisible &&
                                        DebugTracerMask.IsShow(tracer.m_masterDebugMask, strMessage.Mask))
                                    {
                                        // Print the message
                                        displayFormThread.DisplayMessage(strMessage.Message);
                                    }
                                }
                            }
                            strMessage = null;

                            // Sleep(0) gives up the rest of the time slice to other ready threads.
                            Thread.Sleep(0);
                            break;
                    }

                    Thread.Sleep(0);
                }
            }
        }
        /// <summary>
        /// Appends " n" to the current LogFileName property, not to the original name, and tries to
        /// open it; on failure it recurses up to number 5. For example, "trace.log" becomes
        /// "trace.log 1", then "trace.log 1 2". The property keeps the changed name, and logFile
        /// stays null if every try fails.
        /// </summary>
        private void IncrementLogFileName(ref StreamWriter logFile, short fileNumber)
        {
            try
            {
                LogFileName += " " + fileNumber.ToString();
                logFile = File.AppendText(LogFileName);
            }
            catch
            {
                if (fileNumber < 5)
                {
                    IncrementLogFileName(ref logFile, ++fileNumber);
                }
            }
        }
        // Update the debug option
        private void Update(ref StreamWriter logFile, ref DebugTracerFormThread displayFormThread)
        {
            // Check if we need to close the log
            if (logFile != null && m_masterDebugMask.IsLog() == false)
            {
                // The end marker is written before closing when the mask drops logging.
                logFile.WriteLine(@"------------------ End of Log --------------");
                logFile.Close();
                logFile = null;
            }

            // Opens a log only when none is open and the mask wants logging: an existing file is
            // appended to, and a new one is created along with its directory.
            if (logFile == null && m_masterDebugMask.IsLog())
            {
                // Check if the log file exists
                if (File.Exists(LogFileName))
                {
                    try
                    {
                        logFile = File.AppendText(LogFileName);
                    }
                    catch
                    {
                        // An existing file that cannot be opened for append falls back to numbered
                        // names.
                        IncrementLogFileName(ref logFile, 1);
                    }
                }
                else
                {
                    try
                    {
                        // Create the path if it doesn't exist
                        FileInfo fileInfo = new FileInfo(LogFileName);
                        // CreateDirectory creates any missing parent folders and does nothing if
                        // the folder already exists.
                        Directory.CreateDirectory(fileInfo.DirectoryName);
                        logFile = File.CreateText(LogFileName);
                    }
                    catch
                    {
                        // The log could not be created, so the writer stays null.
                    }
                }

                // Log a starting; the writer stays null when no file could be opened
                logFile?.WriteLine(@"------------------ Start of Log --------------");
            }

            // Check if we need to close the display tracer
            if (displayFormThread != null && m_masterDebugMask.IsShow() == false)
            {
                // The display is closed when the mask no longer shows messages, and a new one is
                // created with registry-stored bounds when it does.
                displayFormThread.Terminate();
                displayFormThread = null;
            }

            // Check if we need to open display tracer
            if (displayFormThread == null && m_masterDebugMask.IsShow())
            {
                // Load the registry
                UpdateRegistry(false);
                // Create a display form thread
                displayFormThread = DebugTracerFormThread.CreateDisplay(m_strWindowCaption + " - Debug Window", m_WindowLocation, m_WindowSize);
            }

        }

        /// <summary>
        /// Closes the current log after writing a marker, moves it to the backup name, and starts a
        /// new file at LogFileName. ChangeExtension turns "trace.log" into "trace.Log.Backup". Any
        /// older backup is deleted first, so only one generation is kept.
        /// </summary>
        private void BackupAndReopenLogFile(ref StreamWriter logFile)
        {
            // Backup the old file
            if (logFile != null)
            {
                logFile.WriteLine(@"------------------ To Be Continued --------------");
                logFile.Flush();
                logFile.Close();
                logFile = null;

                string fname = LogFileName;
                fname = Path.ChangeExtension(fname, "Log.Backup");
                if (File.Exists(fname))
                {
                    File.Delete(fname);
                }
                File.Move(LogFileName, fname);

                logFile = File.CreateText(LogFileName);
                logFile.WriteLine(@"------------------ Continued --------------");
            }
        }
        private bool UpdateRegistry(bool bSave)
        {
            // Uses HKLM. Saving writes four integer values and returns true even if the write
            // threw, since errors are swallowed. Loading uses defaults of 0, 0, 500 and 500 and
            // returns false only when the key is missing.
            RegistryKey LocalKey = Registry.LocalMachine;
            if (LocalKey != null)
            {
                if (bSave)
                {
                    try
                    {
                        RegistryKey Key = LocalKey.CreateSubKey(RegistryPath);
                        if (Key != null)
                        {
                            Key.SetValue("XOrigin", WindowLocation.X);
                            Key.SetValue("YOrigin", WindowLocation.Y);
                            Key.SetValue("Width", WindowSize.Width);
                            Key.SetValue("Height", WindowSize.Height);
                        }
                    }
                    catch
                    {
                    }

                    return true;
                }

                RegistryKey OpenKey = LocalKey.OpenSubKey(RegistryPath);
                if (OpenKey != null)
                {
                    // The int casts expect the DWORD values that the save branch writes.
                    WindowLocation = new Point((int)OpenKey.GetValue("XOrigin", 0), (int)OpenKey.GetValue("YOrigin", 0));
                    WindowSize = new Size((int)OpenKey.GetValue("Width", 500), (int)OpenKey.GetValue("Height", 500));
                    return true;
                }
            }

            return false;
        }
    }
}
