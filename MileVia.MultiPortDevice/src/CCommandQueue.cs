using System;
using System.Collections.Generic;
using System.Threading;

namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// Thread-safe first-in first-out queue of commands. QueueNotEmptyEvent stays set while the
    /// queue holds anything, so a thread waiting on it takes one command per wake-up until the
    /// queue is empty. Dispose empties the queue but leaves the event open, because a port thread
    /// that outlived its bounded join may still wait on it.
    /// </summary>
    public class CCommandQueue : IDisposable
    {
        private readonly Queue<CCommand> m_Queue = new Queue<CCommand>();
        private readonly ManualResetEvent m_eventQueueNotEmpty = new ManualResetEvent(false);
        private bool m_bDisposed;

        /// <summary>
        /// Adds cmd at the end and returns the number of queued commands.
        /// </summary>
        public int PushToEnd(CCommand cmd)
        {
            lock (m_Queue)
            {
                m_Queue.Enqueue(cmd);
                m_eventQueueNotEmpty.Set();
                return m_Queue.Count;
            }
        }

        /// <summary>
        /// Removes and returns the first command, or null when the queue is empty.
        /// </summary>
        public CCommand PopFromTop()
        {
            lock (m_Queue)
            {
                CCommand cmd = (0 < m_Queue.Count) ? m_Queue.Dequeue() : null;
                if (0 == m_Queue.Count)
                {
                    m_eventQueueNotEmpty.Reset();
                }
                return cmd;
            }
        }

        public void RemoveAll()
        {
            lock (m_Queue)
            {
                m_Queue.Clear();
                m_eventQueueNotEmpty.Reset();
            }
        }

        public int Count
        {
            get
            {
                lock (m_Queue)
                {
                    return m_Queue.Count;
                }
            }
        }

        public WaitHandle QueueNotEmptyEvent
        {
            get { return m_eventQueueNotEmpty; }
        }

        public void Dispose()
        {
            lock (m_Queue)
            {
                if (!m_bDisposed)
                {
                    m_Queue.Clear();
                    m_eventQueueNotEmpty.Reset();
                    m_bDisposed = true;
                }
            }
        }
    }
}
