namespace IxteLor.ZenlaVio
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;

    internal class ZenlaVioFX2Loader: IDisposable
    {
        #region Constructors

        internal unsafe ZenlaVioFX2Loader(
            ZenlaVioControlPipe controlPipe)
        {
            m_sPipeMain = controlPipe;
            m_uUnitID = controlPipe.UnitID;
            // 64 KiB spans the whole 16-bit address range, so every UInt16 record address starts
            // inside the buffer.
            m_uTotalDasLen = 64 * 1024;
            // LPTR asks for fixed, zero-initialised memory, so LocalLock returns a pointer that
            // stays valid until the handle is freed.
            m_hDataBuf = LocalAlloc(
                (uint)LocalMemoryFlags.LPTR,
                new UIntPtr(m_uTotalDasLen));

            // If the allocation fails, the data pointer is left null.
            if (IntPtr.Zero != m_hDataBuf)
            {
                m_pDataBufOrg = (byte*)LocalLock(m_hDataBuf).ToPointer();
            }
        }

        static ZenlaVioFX2Loader()
        {
            {
                Stream streamHex = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("IxteLor.IDReader.ZenlaVio.RomTool.hex");
                // If the resource is absent, RomTool_HEX stays null, and LoadTool then throws
                // ArgumentNullException from LoadImage.
                if (null != streamHex)
                {
                    StreamReader reader = new StreamReader(streamHex);
                    RomTool_HEX = ReadHexImage(reader);
                }
            }
            // The data record only lands three bytes at address 0. The end-of-file record after it
            // is where LoadImage stops.
            var spark = new INTEL_HEX_RECORD[]
            {
                // 0x0000 LJMP 0x2000
                new INTEL_HEX_RECORD
                {
                    Address = 0x0000,
                    Type = eRecordType.Data,
                    Data = new byte[] { 0x02, 0x20, 0x00 }
                },
                new INTEL_HEX_RECORD
                {
                    Address = 0x0000,
                    Type = eRecordType.EndOfFile,
                    Data = new byte[] { 0x00 }
                }
            };
            Spark = spark;
        }


        #endregion Constructors

        #region Win32 Declarations

        [Flags]
        enum LocalMemoryFlags : uint
        {
            LMEM_FIXED = 0x0000,
            LMEM_MOVEABLE = 0x0002,
            LMEM_NOCOMPACT = 0x0010,
            LMEM_NODISCARD = 0x0020,
            LMEM_ZEROINIT = 0x0040,
            LMEM_MODIFY = 0x0080,

            LMEM_DISCARDABLE = 0x0F00,
            LMEM_VALID_FLAGS = 0x0F72,
            LMEM_INVALID_HANDLE = 0x8000,

            LHND = (LMEM_MOVEABLE | LMEM_ZEROINIT),
            LPTR = (LMEM_FIXED | LMEM_ZEROINIT),

            NONZEROLHND = (LMEM_MOVEABLE),
            NONZEROLPTR = (LMEM_FIXED)
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalAlloc(
            uint uFlags,
            UIntPtr uBytes);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool LocalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(
           IntPtr hMem);

        #endregion Win32 Declarations

        #region Implementations (IDisposable)

        /// <summary>
        /// Clearing the handle makes a second call, such as the finalizer after an explicit
        /// Dispose, do nothing.
        /// </summary>
        public void Dispose()
        {
            if (IntPtr.Zero != m_hDataBuf)
            {
                LocalUnlock(m_hDataBuf);
                LocalFree(m_hDataBuf);
                m_hDataBuf = IntPtr.Zero;
            }
        }

        #endregion Implementations (IDisposable)

        #region Overrides

        ~ZenlaVioFX2Loader()
        {
            this.Dispose();
        }

        #endregion Overrides

        #region Public Methods

        public unsafe bool ResetFX2(
            bool bHold)
        {
            // Address 0xE600 receives one byte: 1 holds the chip in reset, 0 releases it.
            byte bHoldValue = bHold ? (byte)1 : (byte)0;
            // A closed pipe returns false before anything is logged or sent.
            if (!m_sPipeMain.IsOpened())
            {
                return false;
            }

            this.LogString("Reset FX2");
            return WriteOnChipRAM(&bHoldValue, 1, 0x0E600);
        }

        /// <summary>
        /// Reads EEPROM data from the device.
        /// </summary>
        /// <param name="pBuf">pointer to the buffer to store the data</param>
        /// <param name="uLen">total bytes to be read from device</param>
        /// <param name="uOffset">Start offset</param>
        /// <returns>true on succeed, false on failuer</returns>
        public unsafe bool ReadEEPROM(
            byte *pBuf,
            uint uLen,
            uint uOffset)
        {
            return m_sPipeMain.GetBuffer(ZenlaVioControlPipe.ZENLAVIO_CR_ACCESS_EEPROM, pBuf, uLen, uOffset);
        }

        /// <summary>
        /// Writes EEPROM data from the device.
        /// </summary>
        /// <param name="pBuf">pointer to the buffer to store the data</param>
        /// <param name="uLen">total bytes to be sent to the device</param>
        /// <param name="uOffset">Start offset</param>
        /// <returns>true on succeed, false on failuer</returns>
        public unsafe bool WriteEEPROM(
            byte *pBuf,
            uint uLen,
            uint uOffset)
        {
            this.LogString(string.Format("Write EEPROM at {0:x}", uOffset));
            return m_sPipeMain.LoadBuffer(ZenlaVioControlPipe.ZENLAVIO_CR_ACCESS_EEPROM, pBuf, uLen, uOffset);
        }

        /// <summary>
        /// Writes on-chip RAM data.  We assume all writes are at
        /// the order of small bytes.  Read-back is not verified.
        /// </summary>
        /// <param name="pBuf">Data to send to the device</param>
        /// <param name="uLen">Total bytes to be sent</param>
        /// <param name="uAddress">Target offset to write at</param>
        /// <returns>true on success, false on failure</returns>
        public unsafe bool WriteOnChipRAM(
            byte *pBuf,
            uint uLen,
            ushort uAddress)
        {
            uint uRetLength;
            ZENLAVIO_CONTROL_REQUEST req = new ZENLAVIO_CONTROL_REQUEST
            {
                // the data is allocated in the endpoint
                bRequest = (byte)ZenlaVioControlPipe.ZENLAVIO_CR_ACCESS_SRAM,
                wOffset = uAddress
            };
            bool fRet = m_sPipeMain.IoControl(
                ZenlaVioControlPipe.IOCTL_ZENLAVIO_PUT_CONTROL_REQUEST,
                req.Buffer,
                (uint)req.Length,
                pBuf,
                uLen,
                out uRetLength);
            return fRet;
        }

        /// <summary>
        /// Load a array of intel hex into the memory, issued before
        /// calling run image.
        /// </summary>
        /// <param name="hexRecords">the intel hex memory image array.</param>
        public unsafe bool LoadImage(
            IList<INTEL_HEX_RECORD> hexRecords)
        {
            if (null == hexRecords)
            {
                throw new ArgumentNullException("hexRecords");
            }

            // Resetting the mark and zeroing the whole buffer keeps bytes from an earlier image
            // from being sent with this one.
            m_uHighMark = 0;
            this.ClearBuffer(0);
            int cRecords = hexRecords.Count;
            for (int i = 0; i < cRecords; ++i)
            {
                INTEL_HEX_RECORD r = hexRecords[i];
                // Loading stops at the first record that is not data, so an end-of-file record or
                // any other type ends the image. Records after it are ignored.
                if (eRecordType.Data != r.Type)
                {
                    break;
                }

                byte[] data = r.Data;
                int dataLength = data.Length;
                UInt16 dataAddress = r.Address;
                // The high mark is the last byte the record fills, not one past it. For example,
                // 16 bytes at 0x1FF0 give 0x1FFF. Only the largest value across records is kept,
                // so gaps between records are still sent later, as the zeroed filler.
                uint highMark = (UInt32)(dataAddress + dataLength - 1);
                if (highMark > m_uHighMark)
                {
                    m_uHighMark = highMark;
                }

                Marshal.Copy(
                    data,
                    0,
                    new IntPtr(m_pDataBufOrg + dataAddress),
                    dataLength);
            }

            return true;
        }

        /// <summary>
        /// Stores all image loaded to the device.
        /// </summary>
        /// <returns>true on succeed, false otherwise</returns>
        public unsafe bool StoreImage()
        {
            const uint blockSize = 32;
            uint uOffset = 0;
            // The bound is inclusive, so the byte at the high mark itself is written.
            while (uOffset <= m_uHighMark)
            {
                uint uChunkSize;
                // A full 32-byte block is sent while more than 32 bytes remain; the last block
                // holds only the rest. With a high mark of 0x45, blocks start at 0, 32 and 64, and
                // the last one is 6 bytes.
                if (m_uHighMark > uOffset + blockSize - 1)
                {
                    uChunkSize = blockSize;
                }
                else
                {
                    uChunkSize = m_uHighMark - uOffset + 1;
                }

                if (!this.WriteEEPROM(m_pDataBufOrg + uOffset, uChunkSize, uOffset))
                {
                    return false;
                }

                uOffset += uChunkSize;
            }

            this.LogString("Done");
            return true;
        }

        /// <summary>
        /// Runs the program in the data buffer that is loaded from LoadImage()
        /// or ReadRomImage().
        /// </summary>
        /// <returns>true on succeed, false otherwise</returns>
        public unsafe bool RunImage()
        {
            // The chip is held in reset before any RAM write and released only after the last
            // block. It therefore restarts on the complete image, not on a half-written one; a
            // failed block leaves it held in reset.
            if (!ResetFX2(true))
            {
                return false;
            }

            const uint blockSize = 16;
            uint uOffset = 0;
            while (uOffset <= m_uHighMark)
            {
                uint uChunkSize;
                // Same chunking as StoreImage, in 16-byte blocks. The Spark image, with a high
                // mark of 2, goes out as one 3-byte write at address 0.
                if (m_uHighMark > uOffset + blockSize - 1)
                {
                    uChunkSize = blockSize;
                }
                else
                {
                    uChunkSize = m_uHighMark - uOffset + 1;
                }

                if (!this.WriteOnChipRAM(
                    m_pDataBufOrg + uOffset,
                    uChunkSize,
                    (ushort)uOffset))
                {
                    return false;
                }

                uOffset += uChunkSize;
            }

            if (!this.ResetFX2(false))
            {
                return false;
            }

            this.LogString("Done");
            return true;
        }

        /// <summary>
        /// Loads the programming tool into the CS51210, after which
        /// the device will behave as a CS51210.
        /// </summary>
        /// <returns>true on succeed, false otherwise</returns>
        public bool LoadTool()
        {
            this.LogString("Load programming tool");
            if (!this.LoadImage(RomTool_HEX))
            {
                return false;
            }

            return this.RunImage();
        }

        /// <summary>
        /// Runs the Spark program directly from EEPROM.  Requires that
        /// the EEPROM has been programmed with the image.
        /// </summary>
        /// <returns>true on succeed, false otherwise</returns>
        public bool ExecuteSpark()
        {
            this.LogString("Execute Spark");
            if (!this.LoadImage(Spark))
            {
                return false;
            }

            if (!this.RunImage())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the given ROM image into the buffer.
        /// </summary>
        public unsafe bool ReadRomImage(byte[] pData)
        {
            if (null == pData)
            {
                throw new ArgumentNullException("pData");
            }

            this.LogString("Reading Rom Image");
            uint uDataLength = (uint)pData.Length;
            // The image must be smaller than the 64 KiB buffer, so at most 65535 bytes are
            // accepted.
            if (uDataLength >= m_uTotalDasLen)
            {
                this.LogString("Image is too large");
                return false;
            }

            // An empty image has no last byte for the high mark.
            if (0 == uDataLength)
            {
                this.LogString("Image is empty");
                return false;
            }

            // Filling with 0xFF, not zero, makes the padding up to the 32-byte boundary 0xFF.
            this.ClearBuffer(0xFF);
            Marshal.Copy(pData, 0, new IntPtr(m_pDataBufOrg), (int)uDataLength);
            // Rounds the length up to a multiple of 32 so StoreImage writes whole 32-byte blocks.
            // For example, 100 bytes become 128 and the high mark becomes 127. The bytes past the
            // data are the 0xFF filler.
            uDataLength += (32-1);
            uDataLength &= ~(32u-1);
            m_uHighMark = uDataLength - 1;

            return true;
        }

        #endregion Public Methods

        #region Private Methods

        private unsafe void ClearBuffer(
            byte value)
        {
            // The whole buffer is filled, not just the part up to the high mark.
            for (uint i = 0; i < m_uTotalDasLen; ++i)
            {
                m_pDataBufOrg[i] = value;
            }
        }

        #endregion Private Methods

        /// <summary>
        /// Read a list of Intel Hex records from the text reader.
        /// Note that this is not a full-fled Intel Hex parser, it
        /// only handles single line records and limited number of
        /// formats
        /// </summary>
        public static IList<INTEL_HEX_RECORD> ReadHexImage(TextReader reader)
        {
            if (null == reader)
            {
                throw new ArgumentNullException("reader");
            }

            List<INTEL_HEX_RECORD> records = new List<INTEL_HEX_RECORD>();
            // Peek returns -1 at the end of the text, and 0 for a NUL character; either one ends
            // the loop.
            while (reader.Peek() > 0)
            {
                string hexText = reader.ReadLine();
                int cHexTextLength = hexText.Length;

                // A record needs at least the colon, the length, the address and the type (9
                // characters) plus more. A short line, or one not starting with ':', ends parsing,
                // and the records read so far are returned.
                if (cHexTextLength <= (1 + 2 + 4 + 2) || ':' != hexText[0])
                {
                    // Too small a line
                    break;
                }

                // Take the record length field
                string rlField = hexText.Substring(1, 2);
                // int.Parse throws FormatException on non-hex digits, so a malformed field aborts
                // the whole read rather than ending it quietly.
                int intRecordLength = int.Parse(rlField, NumberStyles.HexNumber);

                string raField = hexText.Substring(3, 4);
                UInt16 uRecordAddress = UInt16.Parse(raField, NumberStyles.HexNumber);
                string rtField = hexText.Substring(7, 2);
                byte uRecordType = byte.Parse(rtField, NumberStyles.HexNumber);

                // Doubling the number of chars
                int cDataStringLength = intRecordLength * 2;
                // Data starts after the 9 header characters. A length field of 0x10 gives 32 data
                // characters ending at 41, so the line needs 43 characters to hold the two
                // checksum digits.
                int cDataStringEnds = 9 + cDataStringLength;

                // To include last 2 digits of a CRC check and at least
                // one more character.
                if (cHexTextLength < cDataStringEnds + 2)
                {
                    // Too small a line
                    break;
                }

                string strData = hexText.Substring(9, cDataStringLength);
                string crcField = hexText.Substring(cDataStringEnds, 2);
                uint crc = UInt32.Parse(crcField, NumberStyles.HexNumber);
                byte[] aData = new byte[intRecordLength];

                for (int i = 0; i < intRecordLength; ++i)
                {
                    string byteString = strData.Substring(i * 2, 2);
                    byte byteValue = byte.Parse(byteString, NumberStyles.HexNumber);
                    aData[i] = byteValue;
                }

                INTEL_HEX_RECORD r = new INTEL_HEX_RECORD
                {
                    Address = uRecordAddress,
                    Data = aData,
                    Type = (eRecordType)uRecordType
                };

                records.Add(r);
            }

            return records;
        }

        // Blink rate is
        //  64 - 3.3Hz
        // 128 - 0.7Hz
        // 192 - 0.5Hz
        // 255 - 0.3Hz
        static readonly byte[] SparkI2C = new byte[] {
        0xC2, 0xB4, 0x04, 0x13, 0x86, 0x00, 0x00, 0x40,
        0x00, 0x03, 0x00, 0x00, 0x02, 0x20, 0x00, 0x80,
        0x01, 0xE6, 0x00, 0x00, //Blink rate
        };

        /// <summary>
        /// Writes the EEPROM buffer to achiving LJMP 0x20000:
        /// 0x0000:  C2 B4 04 13 86 00 00 40 00 03 00 00 02 20 00 80
        /// 0x0010:  01 E6 00 FF FF FF FF FF FF FF FF FF FF FF FF 00
        /// </summary>
        /// <returns>true on succeed, false otherwise</returns>
        public unsafe bool WriteEEPROMBoot()
        {
            IntPtr pEeprom = Marshal.AllocHGlobal(32);
            try
            {
                byte* pData = (byte*)pEeprom.ToPointer();
                // Because ota size is not aligned, we take care of these 'FF'ed pages
                for (int i = 0; i < 32; ++i)
                {
                    pData[i] = 0xFF;
                }

                Marshal.Copy(SparkI2C, 0, pEeprom, SparkI2C.Length);
                uint idLong = m_uUnitID;
                // The unit id takes the last four bytes of the 32-byte block (28 + 4 = 32) and is
                // stored in the process's native byte order. Bytes 20 to 27 keep the 0xFF fill.
                uint* p = (uint*)(pData + 28);
                *p = idLong;

                return WriteEEPROM(pData, 32, 0x0000);
            }
            finally
            {
                Marshal.FreeHGlobal(pEeprom);
            }
        }

        /// <summary>
        /// Writes the new unit id back.  Note CS51210 has its restriction on how the area
        /// of memory was programmed.  This should not affect that.
        /// </summary>
        public unsafe bool SetUnitId(
            uint uId)
        {
            this.LogString("Write EEPROM Unit ID");
            // The stored unit id changes even if reading the parameter record fails, so a later
            // WriteEEPROMBoot uses the new id.
            m_uUnitID = uId;
            bool fRet = m_sPipeMain.GetParamRecord();
            if (!fRet)
            {
                return false;
            }

            uint idLong = m_uUnitID;
            byte *pPramRec = m_sPipeMain.GetParamBuffer();
            uint *pIdLast = (uint*)(pPramRec + ZenlaVioControlPipe.ZENLAVIO_UNIT_ID_OFFSET);
            *pIdLast = idLong;

            // The offset is 0xFFFFFFE0, the value 32 below the 32-bit wraparound, and is passed
            // unchanged to the pipe.
            return this.WriteEEPROM(pPramRec, ZenlaVioControlPipe.PARAM_SIZE, ZenlaVioControlPipe.PARAM_EEROM_ADDRESS);
        }


        /// <summary>
        /// Read XRAM data.
        /// </summary>
        /// <param name="pBuf">Buffer receiving the data</param>
        /// <param name="uLen">Total bytes to be read</param>
        /// <param name="uAddress">Source offset to read from</param>
        /// <returns>true on success, false on failure</returns>
        public unsafe bool ReadXRAM(
            byte* pBuf,
            uint uLen,
            ushort uAddress)
        {
            uint uRetLength;
            ZENLAVIO_CONTROL_REQUEST req = new ZENLAVIO_CONTROL_REQUEST
            {
                // the data is allocated in the endpoint
                bRequest = (byte)ZenlaVioControlPipe.ZENLAVIO_CR_ACCESS_XRAM,
                wOffset = uAddress
            };
            // Reading uses request 0xA3 with the get control code, unlike the 0xA0 put request
            // used for writing RAM.
            bool fRet = m_sPipeMain.IoControl(
                ZenlaVioControlPipe.IOCTL_ZENLAVIO_GET_CONTROL_REQUEST,
                req.Buffer,
                (uint)req.Length,
                pBuf,
                uLen,
                out uRetLength);

            return fRet;
        }

        /// <summary>
        /// Reads the data from the custom idata area.
        /// </summary>
        public unsafe bool ReadIDATA(
            byte *pBuf,
            uint uLen,
            uint uOffset)
        {
            return m_sPipeMain.GetBuffer(ZenlaVioControlPipe.ZENLAVIO_CR_ACCESS_IDATA, pBuf, uLen, uOffset);
        }

        public unsafe bool GetDebugInfo(
            byte *pBuf,
            uint uLen,
            ref uint uRetLength)
        {
            uint uDebugInfo = uLen;
            uint uInput = 0;

            // The length is zeroed first, so a failed call reports no data.
            uRetLength = 0;
            bool fRet = m_sPipeMain.IoControl(
                ZenlaVioControlPipe.IOCTL_ZENLAVIO_GET_DEBUG_INFO,
                (byte *)&uInput,
                sizeof(uint),
                pBuf,
                uLen,
                out uDebugInfo);
            if (!fRet)
            {
                return false;
            }

            uRetLength = uDebugInfo;
            return true;
        }

        public void SetLogHandler(SimpleLogMessageHandler logger)
        {
            m_dgLogger = logger;
        }

        private void LogString(string msg)
        {
            if (null != m_dgLogger)
            {
                m_dgLogger(msg);
            }
        }

        static readonly IList<INTEL_HEX_RECORD> RomTool_HEX = null;
        static readonly INTEL_HEX_RECORD[] Spark = null;

        // The behind control pipe that communicates ZenlaVio
        private readonly ZenlaVioControlPipe m_sPipeMain = null;

        // The buffer as the temporal loading area.
        private IntPtr m_hDataBuf;
        unsafe private byte *m_pDataBufOrg;
        private uint m_uHighMark;
        private readonly uint m_uTotalDasLen;
        private uint m_uUnitID;

        /// <summary>
        /// The logging handler for logging the activities
        /// </summary>
        private SimpleLogMessageHandler m_dgLogger = null;
    }
}
