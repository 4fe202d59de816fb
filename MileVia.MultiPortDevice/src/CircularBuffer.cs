/*
 * Keeps a fixed-size ring of packets that a writer appends to and that any number of registered
 * readers consume independently. The write position and each reader's CBufferReader position are
 * absolute packet counts that only grow until Reset, and HashToIndex maps them onto array slots. A
 * caller first gets a handle through AllocateReader, then passes it to ReadNext or the count
 * methods, and finally releases it with DeAllocateReader. Before overwriting an occupied slot,
 * WriteNext pushes forward any reader that has fallen a full buffer behind and reports that
 * reader's client as the overflow.
 */
using System;
using System.Collections.Generic;

namespace MileVia.MultiPortDevice
{
    /// <summary>
    /// Per-reader state kept in the buffer's reader list: Position is the absolute sequence number
    /// of the next packet this reader will take, and Client is what WriteNext hands back when this
    /// reader overflows.
    /// </summary>
    public class CBufferReader
    {
        private ulong m_nPosition = 0;
        private object m_ClientToNotify = null;
        public CBufferReader( ulong nPostion, object client )
        {
            m_nPosition = nPostion;
            m_ClientToNotify = client;
        }

        public ulong Position
        {
            get { return m_nPosition; }
            set { m_nPosition = value;}
        }

        public object Client
        {
            get { return m_ClientToNotify;}
            set { m_ClientToNotify = value;}
        }
    }

    /// <summary>
    /// Caller-side handle to a registered reader: Handle holds the CBufferReader, and Valid is true
    /// only while it is set. ReadPosition and WritePosition are int snapshots that ReadNext
    /// refreshes each time it advances the reader.
    /// </summary>
    public class CCirBufferPos
    {
        private int m_nReadPosition;
        private int m_nWritePosition;

        public bool Valid
        {
            get { return (m_Handle != null); }
        }

        private object m_Handle = null;
        public object Handle
        {
            get { return m_Handle; }
            set { m_Handle = value;}
        }

        public int ReadPosition
        {
            get { return m_nReadPosition;}
            set { m_nReadPosition = value;}
        }

        public int WritePosition
        {
            get { return m_nWritePosition;}
            set { m_nWritePosition = value;}
        }
    }

    /// <summary>
    /// Description of CCircularBuffer.
    /// </summary>
    public class CCircularBuffer<DataType, ClientType> :
            IDisposable
        where DataType : IDataPacket, IDisposable
    {
       /// <summary>
       /// Callers that need both locks take m_crWriteAccess first and m_crReadAccess second (Reset,
       /// SetSize, WriteNext, ValidateAllReadPositions), so nested acquisition cannot deadlock;
       /// reader-only paths take just m_crReadAccess.
       /// </summary>
       private object m_crReadAccess = new object();
       private object m_crWriteAccess = new object();
       private bool m_bDisposed = false;

        const int m_nDefaultSize = 10000;
        /// <summary>
        /// A slot holds the packet whose sequence number modulo the length equals its index; a null
        /// (default) slot is either empty or was already consumed by the slowest reader.
        /// </summary>
        private DataType[] m_ArrayElement = new DataType[m_nDefaultSize];
        List<CBufferReader> m_ArrayReaders = new List<CBufferReader>();
        /// <summary>
        /// Absolute count of packets written since construction or the last Reset; the next packet
        /// goes to slot m_nWritePosition % length.
        /// </summary>
        ulong m_nWritePosition = 0;
        ClientType m_DefaultNotifier = default(ClientType);

        public CCircularBuffer()
        {
            
        }

        ~CCircularBuffer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Only drops the packet array; ReadNext, WriteNext and GetUnreadPointCount check for a
        /// null array and then do nothing.
        /// </summary>
        private void Dispose(bool bExplicit)
        {
            if (!m_bDisposed)
            {
                m_ArrayElement = null;
            }
            m_bDisposed = true;
        }


        /// <summary>
        /// Clear out all packets already read and reset the write position.
        /// </summary>
        public void Reset()
        {
            // Takes both locks, writer first, so that no write or read is in progress while the
            // slots are cleared and every position is rewound to zero together.
            lock (m_crWriteAccess)
            {
                lock (m_crReadAccess)
                {
                    for (uint index = 0; index < m_ArrayElement.Length; index++)
                    {
                        m_ArrayElement[index] = default(DataType);
                    }

                    foreach (CBufferReader reader in m_ArrayReaders)
                    {
                        if (reader != null)
                            reader.Position = 0;
                    }

                    m_nWritePosition = 0;
                }
            }
        }

        /// <summary>
        /// The new reader starts at the current write position, so it sees only packets written
        /// after registration. pos must be a non-null instance, and the result is true once its
        /// Handle points at the registered reader.
        /// </summary>
        public bool AllocateReader( ref CCirBufferPos pos, object objNotify )
        {
            lock (m_crReadAccess)
            {
                ulong nCurrentWritePosition = m_nWritePosition;

                CBufferReader newReader = new CBufferReader(nCurrentWritePosition, objNotify);

                if (newReader != null)
                {
                    m_ArrayReaders.Add(newReader);
                    pos.Handle = newReader;
                }
            }

            return pos.Valid;
        }

        /// <summary>
        /// Returns true whenever pos ends up without a handle, which includes a pos that was never
        /// valid; the reader entry is removed from the list by reference.
        /// </summary>
        public bool DeAllocateReader(ref CCirBufferPos pos)
        {
            lock (m_crReadAccess)
            {
                if (pos.Valid)
                {
                    CBufferReader obj = (CBufferReader)pos.Handle;
                    m_ArrayReaders.Remove(obj);
                    pos.Handle = null;
                }
            }

            return !pos.Valid; // pos is invalid if obj is removed properly
        }

        /// <summary>
        /// Replaces the array with an empty one of the requested size, or with the 10000-slot
        /// default when nNewSize is zero or negative, so every buffered packet is dropped; reader
        /// and write positions keep their values. Returns the new length.
        /// </summary>
        public int SetSize(int nNewSize)
        {
            lock (m_crWriteAccess)
            {
                lock (m_crReadAccess)
                {
                    if (nNewSize > 0)
                    {
                        m_ArrayElement = new DataType[nNewSize];
                    }
                    else
                    {
                        m_ArrayElement = new DataType[m_nDefaultSize];
                    }
                }
            }

            return m_ArrayElement.Length;
        }

        /// <summary>
        /// The unread count is the write position minus the reader position; if that exceeds the
        /// array length, one length is subtracted. Example with length 10: write 23 and reader 20
        /// give 3, while write 25 and reader 12 give 13, which is reduced to 3.
        /// </summary>
        public int GetUnreadCount(CCirBufferPos pos)
        {
            int Count = 0;
            ulong CollectorWritePosition;

            if (pos.Valid)
            {
                CBufferReader data;
                data = (CBufferReader)pos.Handle;
                

                lock (m_crReadAccess)
                {
                    if (data != null)
                    {
                        // find value to wrap lost data if buffer wrapped
                        CollectorWritePosition = m_nWritePosition;

                        Count = (int)(CollectorWritePosition - data.Position);

                        if (Count > m_ArrayElement.Length)
                        {
                            Count -= m_ArrayElement.Length;
                            // calculation above would be over n and wraped all ready, so we re-adjust by simply subtracting n
                        }
                    }
                    else
                    {
                        // in case a reader has not been registered properly, just remove it
                        DeAllocateReader(ref pos);
                    }

                }
            }

            return Count;
        }

        public ulong WritePosition
        {
            get { return m_nWritePosition; } 
        }

        /// <summary>
        /// Maps an absolute sequence number to a slot, e.g. 10005 with the default 10000 slots
        /// gives slot 5; an empty array yields 0 rather than dividing by zero.
        /// </summary>
        protected int HashToIndex(ulong nLongIndex)
        {
            int arrlen = m_ArrayElement.Length;

            if (arrlen != 0)
                return (int)(nLongIndex % (ulong)arrlen);

            return 0;
        }


        /// <summary>
        /// Gets the number of unread packets from GetUnreadCount, then walks that many slots from
        /// the reader's position and sums GetNumPoints; slots already cleared to null add nothing.
        /// Returns the point total, and the packet count through nPacketCount.
        /// </summary>
        public int GetUnreadPointCount(CCirBufferPos curPos, out int nPacketCount)
        {
            int nPoints = 0;
            
            nPacketCount = 0;

            if (curPos.Valid)
            {
                if (m_ArrayElement != null)
                {
                    CBufferReader reader = (CBufferReader)curPos.Handle;

                    if (reader != null)
                    {
                        // calculate number of packets behind.
                        nPacketCount = GetUnreadCount(curPos);

                        lock (m_crReadAccess)
                        {
                            // calculate the points they contain
                            for (int i = 0; i < nPacketCount; i++)
                            {
                                // Positions wrap through HashToIndex: a reader at 9998 with 4
                                // unread packets and 10000 slots sums slots 9998, 9999, 0 and 1.
                                int index = HashToIndex(reader.Position + (ulong)i);

                                DataType dataPackage = m_ArrayElement[index];

                                if (dataPackage != null)
                                    nPoints += dataPackage.GetNumPoints();
                            }
                        }
                    }
                }    
            }

            return nPoints;
        }

        /// <summary>
        /// Returns the packet at the reader's position and advances the reader by one whenever it
        /// is behind the write position; an empty slot still advances the reader but returns false.
        /// The slot is cleared only when IsSlowestReader finds no other reader at or behind this
        /// one, so the packet stays for readers that still need it.
        /// </summary>
        public bool ReadNext(ref CCirBufferPos curPos, out DataType dataReceive)
        {
            bool bSuccess = false;
            dataReceive = default(DataType);

            if (curPos.Valid)
            {
                if (m_ArrayElement != null)
                {
                    CBufferReader reader = (CBufferReader)curPos.Handle;

                    lock (m_crReadAccess)
                    {
                        if ((reader != null) && (reader.Position < m_nWritePosition))
                        {
                            int index = HashToIndex(reader.Position);

                            DataType dataPackage = m_ArrayElement[index];

                            if (dataPackage != null)
                            {
                                dataReceive = dataPackage;
                                bSuccess = true;

                                // clear out if its the last (slowest) reader
                                if (IsSlowestReader(curPos))
                                {
                                    // Example: readers A and B are both at 5. A reads first, sees
                                    // B at 5, so it is not slowest and slot 5 stays filled; A
                                    // moves to 6. When B reads, no reader is at or below 5, so B
                                    // clears the slot.
                                    m_ArrayElement[index] = default(DataType);
                                    dataPackage = default(DataType);
                                }
                            }

                            reader.Position += 1;

                            // cache for performance
                            curPos.ReadPosition = (int)reader.Position;
                            curPos.WritePosition = (int)m_nWritePosition;
                        }    
                    }
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Return whether the slowest reader was behind and overwritten
        /// </summary>
        public bool WriteNext(DataType data, out ClientType OverFlowClient)
        {
            // Returns true unless some reader overflowed. Null data is ignored, and data with zero
            // points, or a write into a zero-length array, is dropped without advancing the write
            // position; these cases also report success.
            bool bSuccess = false;
            OverFlowClient = default(ClientType);   // assume success

            if (m_ArrayElement != null)
            {
                lock (m_crWriteAccess)
                {
                    int index = HashToIndex(m_nWritePosition);

                    DataType dataPackage = m_ArrayElement[index];

                    if (data != null)
                    {
                        if (m_ArrayElement.Length == 0 || data.GetNumPoints() == 0)
                        {
                            data = default(DataType);
                        }
                        else
                        {
                            // An occupied slot means the packet about to be overwritten was never
                            // cleared by a slowest read, so a reader may be a full buffer behind.
                            // With no readers registered, nothing is ever cleared, and the check
                            // finds no overflow.
                            if (m_ArrayElement[index] != null)
                            {
                                lock (m_crReadAccess)
                                {
                                    OverFlowClient = ValidateAllReadPositions();
                                }
                            }

                            // write to buffer and write to registered readers
                            m_ArrayElement[index] = data;

                            m_nWritePosition += 1;
                        }
                    }
                }
            }

            bSuccess = (OverFlowClient == null); // the null initial value is the only value which will tell us we successfully wrote a packet to the buffer.
            return bSuccess;
        }

        /// <summary>
        /// Runs before the write position advances. Any reader whose lag has reached the array
        /// length is moved forward by one length, skipping the packets it loses, and its Client (or
        /// DefaultNotifier when that is null) becomes the result; with several overflowing readers,
        /// the last one in the list wins. Example, length 10: write position 30 and a reader at 20
        /// give a lag of 10, so the reader moves to 30.
        /// </summary>
        private ClientType ValidateAllReadPositions()
        {
            ClientType OverFlowClient;
            OverFlowClient = default(ClientType);

            // WriteNext already holds both locks when it calls this; taking them again is allowed
            // because C# monitors are reentrant for the owning thread.
            lock(m_crWriteAccess)
            {
                lock (m_crReadAccess) 
                {
                    for (int i = 0; i < m_ArrayReaders.Count; i++)
                    {
                        CBufferReader reader = m_ArrayReaders[i];

                        if (reader != null)
                        {
                            ulong n = (ulong)m_ArrayElement.Length;

                            if ((m_nWritePosition - reader.Position) >= n)
                            {
                                reader.Position += n;
                                OverFlowClient = (ClientType)reader.Client;

                                if (OverFlowClient == null)
                                    OverFlowClient = DefaultNotifier;
                            }
                        }
                    }
                }
            }

            return OverFlowClient;
        }

        /// <summary>
        /// Return whether this is the slowest reader or not
        /// </summary>
        public bool IsSlowestReader(CCirBufferPos pos)
        {
            // A reader counts as slowest only when every other registered reader is strictly ahead
            // of it, so a tie makes it not slowest. An invalid handle, or one whose reader is
            // null, returns true. This method takes no lock itself; ReadNext calls it while
            // holding m_crReadAccess.
            bool bSlowest = true;
            CBufferReader reader = null;
            ulong nPosition = 0;

            if (pos.Valid)
            {
                CBufferReader d = (CBufferReader)pos.Handle;

                if (d != null)
                    nPosition = d.Position;
                else
                    return bSlowest;

                for (int i = 0; i < m_ArrayReaders.Count; i++)
                {
                    reader = m_ArrayReaders[i];

                    if (reader != null)
                    {
                        if (d != reader)
                        {
                            if (reader.Position <= nPosition)
                            {
                                bSlowest = false;
                                break;
                            }
                        }
                    }
                }
            }

            return bSlowest;
        }

        /// <summary>
        /// Fallback overflow client that WriteNext returns when the overflowing reader was
        /// registered with a null notify object.
        /// </summary>
        public ClientType DefaultNotifier
        {
            set { m_DefaultNotifier = value; }
            get { return m_DefaultNotifier; }
        }

    }
}
