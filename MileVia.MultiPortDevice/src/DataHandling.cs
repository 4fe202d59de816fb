/*
 * Holds device identification strings and packets of parsed float points tagged with a mask and a
 * time. CDeviceInfo starts every field at a placeholder and stores whatever callers assign.
 * CParsedDataPacket owns a fixed-size array that both the indexer and PointAt bounds-check. After
 * disposal the array is gone, so reads return 0 and writes are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Management;
using System.Timers;
using MileVia.UtilDebugTracer;

namespace MileVia.MultiPortDevice
{
    // holds information needed to interpet a FEC type device
    public class CDeviceInfo
    {
        /// <summary>
        /// Each field starts with a placeholder string, so the getters return null only if a caller
        /// assigns null.
        /// </summary>
        private string m_strInstrumentIDN = "N/A";
        private string m_strManufacturer = "Example Instruments";
        private string m_strFirmwareVersion = "N/A";
        private string m_strSerialNumber = "N/A";
        private string m_strDeviceType = "N/A";

        public string InstrumentIDN
        {
            get { return m_strInstrumentIDN; }
            set { m_strInstrumentIDN = value; }
        }
        public string Manufacturer
        {
            get { return m_strManufacturer; }
            set { m_strManufacturer = value; }
        }

        public string FirmwareVersion
        {
            get { return m_strFirmwareVersion; }
            set { m_strFirmwareVersion = value; }
        }

        public string SerialNumber
        {
            get { return m_strSerialNumber; }
            set { m_strSerialNumber = value; }
        }

        public string DeviceType
        {
            get { return m_strDeviceType; }
            set { m_strDeviceType = value; }
        }
    }

    public class CParsedDataPacket : IDisposable, IDataPacket
    {
        private bool m_bDisposed;
        /// <summary>
        /// nNumPoints fixes the array size for the packet's life; zero gives an empty array, so
        /// GetNumPoints returns 0 and every read returns 0.
        /// </summary>
        public CParsedDataPacket(uint nNumPoints)
        {
            m_Points = new float[nNumPoints];
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the first call clears the array, and repeated calls leave the state unchanged.
        /// </summary>
        private void Dispose(bool bExplicit)
        {
            if (!m_bDisposed)
            {
                // Dispose actions

                m_Points = null;
            }

            m_bDisposed = true;
        }

        /// <summary>
        /// Out-of-range or post-dispose reads yield 0 and writes are silently ignored; e.g. with 4
        /// points, index 4 reads 0 and setting it changes nothing.
        /// </summary>
        public float this[uint nIndex]
        {
            get
            {
                if (m_Points != null && m_Points.Length > nIndex)
                {
                    return m_Points[nIndex];
                }
                return 0;
            }
            set
            {
                if (m_Points != null && m_Points.Length > nIndex)
                {
                    m_Points[nIndex] = value;
                }
            }
        }

        protected float[] m_Points;
        protected uint m_nMask;
        protected double m_dTime;


        public uint Mask
        {
            get { return m_nMask; }   // port fed into the data
            set { m_nMask = value; }
        }

        public double Time
        {
            get { return m_dTime; }
            set { m_dTime = value; }
        }

        /// <summary>
        /// Returns 0 after disposal because the array reference is null.
        /// </summary>
        public int GetNumPoints()
        {
            if (m_Points != null)
            {
                return m_Points.Length;
            }
            return 0;
        }

        /// <summary>
        /// Signed-index counterpart of the indexer: a negative index, such as -1, also returns 0.
        /// </summary>
        public float PointAt(int nIndex)
        {
            if (nIndex >= 0 && nIndex < GetNumPoints())
            {
                return m_Points[nIndex];
            }

            return 0;   // we'd basically run off the end.
        }

    }
}
