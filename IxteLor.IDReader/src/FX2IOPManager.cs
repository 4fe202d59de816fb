/*
 * Builds a binary command packet in unmanaged memory, exchanges it over a control pipe, and then
 * parses the reply. A caller starts with InitCmd, which clears both buffers and writes the opcode
 * as byte 0. It then appends fields with the Put methods, calls SendCmd, calls CheckRsp to
 * validate the response header, and reads fields with the Get methods. Multi-byte values are
 * little-endian in both directions. The command length and the response read offset are shared
 * between these calls, so one sequence must finish before the next InitCmd; IOP_WRITE_REG locks
 * the instance for this. An optional interceptor is told about each step, including the field
 * names.
 */
using System;
using System.Runtime.InteropServices;
using log4net;
using IxteLor.ZenlaVio;

namespace IxteLor.IDReader
{
    class FX2IOPManager : IDisposable
    {
        private readonly ZenlaVioControlPipe controlPipe;

        /// <summary>
        /// Thrown by PutU8 when the command, including the terminating zero byte, would go past the
        /// 64-byte buffer.
        /// </summary>
        internal class LongCommandException : FX2Exception
        {
            public LongCommandException()
            {
            }
        }

        /// <summary>
        /// Thrown by GetU8 when a read would pass the current response length.
        /// </summary>
        internal class ResponseOverrunException : FX2Exception
        {
            public ResponseOverrunException()
            {
            }
        }

        /// <summary>
        /// Keeps the required minimum and the length byte the device reported, and shows both in
        /// Message, for example "Expected 9, got 5".
        /// </summary>
        internal class BadResponseLengthException : FX2Exception
        {
            private readonly uint minExpectedLength;
            private readonly byte actualLen;
            private string message;
            public BadResponseLengthException(uint minExpectedLength, byte actualLen)
            {
                this.minExpectedLength = minExpectedLength;
                this.actualLen = actualLen;
                message = string.Format("Expected {0}, got {1}", minExpectedLength, actualLen);
            }

            public override string Message
            {
                get { return message; }
            }
        }

        /// <summary>
        /// Thrown by CheckRsp when the first response byte, the status, is not zero.
        /// </summary>
        internal class BadResponseStatusException : FX2Exception
        {
            public BadResponseStatusException()
            {
            }
        }

        /// <summary>
        /// Thrown by CheckRsp when the opcode echoed in response byte 2 differs from command byte
        /// 0.
        /// </summary>
        internal class BadResponseOperationException : FX2Exception
        {
            public BadResponseOperationException()
            {
            }
        }

        #region Constants

        private const uint CommandBufferLength = 64;
        private const uint ResponseBufferLength = 64;

        private const uint IERR_SUCCESS_GENERIC = 0;

        #endregion

        #region Instance Data

        /// <summary>
        /// m_uCmdLen is both the number of bytes written so far and the index of the next byte.
        /// </summary>
        private unsafe byte* m_abCmdBuf;
        private uint m_uCmdLen;
        /// <summary>
        /// m_uRspLen is set to the full 64 bytes by SendCmd and then narrowed by CheckRsp to the
        /// length the device reports; m_uRspOffset is the next read index, and CheckRsp sets it to
        /// 3 to skip the header.
        /// </summary>
        private unsafe byte* m_abRspBuf;
        private uint m_uRspLen;
        private uint m_uRspOffset;

        private IFX2InstrumentOperationInterceptor interceptor;

        #endregion

        #region Constructors

        public unsafe FX2IOPManager(ZenlaVioControlPipe controlPipe)
        {
            if (controlPipe == null)
            {
                throw new ArgumentNullException("controlPipe");
            }

            this.controlPipe = controlPipe;
            // AllocHGlobal does not zero memory, which is why DoInitCmd clears both buffers before
            // every command.
            m_abCmdBuf = (byte*)Marshal.AllocHGlobal((int)CommandBufferLength).ToPointer();
            m_abRspBuf = (byte*)Marshal.AllocHGlobal((int)ResponseBufferLength).ToPointer();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// The pointers are not cleared here, so the instance must not be used after Dispose.
        /// </summary>
        public unsafe void Dispose()
        {
            Marshal.FreeHGlobal(new IntPtr(m_abCmdBuf));
            Marshal.FreeHGlobal(new IntPtr(m_abRspBuf));
        }

        #endregion

        #region Methods

        /// <summary>
        /// The interceptor is notified before the buffers are reset, so it sees the command begin.
        /// </summary>
        internal void InitCmd(byte opCode, string name)
        {
            if (interceptor != null)
            {
                interceptor.OnInitCmd(opCode, name);
            }
            DoInitCmd(opCode);
        }

        /// <summary>
        /// Zeroing the response buffer stops stale bytes from an earlier exchange from passing
        /// CheckRsp. The opcode at byte 0 is what CheckRsp later compares with the echo.
        /// </summary>
        private unsafe void DoInitCmd(byte opCode)
        {
            m_uCmdLen = 0;
            Clear(m_abCmdBuf, CommandBufferLength);
            Clear(m_abRspBuf, ResponseBufferLength);

            // Byte 0 is always the operation code

            PutU8(opCode);
        }

        internal void InitCmd(FX2InstrumentOperation instrumentOperation)
        {
            if (instrumentOperation == null)
            {
                throw new ArgumentNullException("instrumentOperation");
            }

            if (interceptor != null)
            {
                interceptor.OnInitCmd(instrumentOperation);
            }
            DoInitCmd(instrumentOperation.OperationCode);
        }

        private static unsafe void Clear(byte* buf, uint length)
        {
            for (uint i = 0; i < length; i++) buf[i] = 0;
        }

        /// <summary>
        /// The zero terminator counts against the 64-byte limit, so the opcode, the fields and the
        /// terminator together must fit in 64 bytes. SendCmd does not throw when ControlExchange
        /// returns false; only the interceptor sees that result, and the caller depends on
        /// CheckRsp.
        /// </summary>
        internal unsafe void SendCmd()
        {
            PutU8(0); // NUL terminate the input string

            m_uRspLen = ResponseBufferLength;

            if (interceptor != null)
            {
                interceptor.BeforeSendCmd(m_abCmdBuf, m_uCmdLen);
            }

            bool success = controlPipe.ControlExchange(m_abCmdBuf, m_uCmdLen, m_abRspBuf, m_uRspLen);

            if (interceptor != null)
            {
                interceptor.AfterSendCmd(m_abRspBuf, m_uRspLen, success);
            }
        }

        /// <summary>
        /// The bounds check runs before the write, so an overflow throws and leaves the buffer
        /// unchanged.
        /// </summary>
        private unsafe void PutU8(byte u8Data)
        {
            if (m_uCmdLen >= FX2IOPManager.CommandBufferLength)
            {
                throw new LongCommandException();
            }
            m_abCmdBuf[m_uCmdLen++] = u8Data;
        }

        internal void PutU8(byte u8Data, string fieldName)
        {
            if (interceptor != null)
            {
                interceptor.OnPutU8(u8Data, fieldName);
            }
            PutU8(u8Data);
        }

        /// <summary>
        /// Sends the low byte first: 0x1234 is written as 0x34, then 0x12.
        /// </summary>
        internal void PutU16(ushort u16Data, string fieldName)
        {
            if (interceptor != null)
            {
                interceptor.OnPutU16(u16Data, fieldName);
            }
            PutU8((byte)u16Data);
            PutU8((byte)(u16Data >> 8));
        }

        /// <summary>
        /// Sends the bytes from least to most significant: 0x11223344 is written as 44 33 22 11.
        /// </summary>
        internal void PutU32(uint u32Data, string fieldName)
        {
            if (interceptor != null)
            {
                interceptor.OnPutU32(u32Data, fieldName);
            }
            PutU8((byte)u32Data);
            PutU8((byte)(u32Data >> 8));
            PutU8((byte)(u32Data >> 16));
            PutU8((byte)(u32Data >> 24));
        }

        /// <summary>
        /// Copies one byte at a time through PutU8, so an overflow throws partway, after the
        /// earlier bytes have already been written.
        /// </summary>
        internal unsafe void PutBlock(byte* pBlock, uint size, string fieldName)
        {
            if (interceptor != null)
            {
                interceptor.OnPutBlock(pBlock, size, fieldName);
            }
            for (uint i = 0; i < size; i++)
            {
                PutU8(*pBlock++);
            }
        }

        /// <summary>
        /// Before CheckRsp the limit is the whole 64-byte buffer; after it, the limit is the
        /// reported length.
        /// </summary>
        private unsafe byte GetU8()
        {
            if (m_uRspOffset >= m_uRspLen)
            {
                throw new ResponseOverrunException();
            }
            return m_abRspBuf[m_uRspOffset++];
        }

        internal byte GetU8(string fieldName)
        {
            byte result = GetU8();

            if (interceptor != null)
            {
                interceptor.OnGetU8(result, fieldName);
            }

            return result;
        }

        /// <summary>
        /// Unlike the Put methods, the interceptor here is told after the bytes are read, and only
        /// if the read succeeds.
        /// </summary>
        internal ushort GetU16(string fieldName)
        {
            uint u16Data;

            u16Data = GetU8();
            u16Data |= ((uint)GetU8()) << 8;
            
            if (interceptor != null)
            {
                interceptor.OnGetU16((ushort)u16Data, fieldName);
            }

            return (ushort)u16Data;
        }

        internal uint GetU32(string fieldName)
        {
            uint u32Data;

            u32Data = GetU8();
            u32Data |= ((uint)GetU8()) << 8;
            u32Data |= ((uint)GetU8()) << 16;
            u32Data |= ((uint)GetU8()) << 24;

            if (interceptor != null)
            {
                interceptor.OnGetU32(u32Data, fieldName);
            }

            return u32Data;
        }

        /// <summary>
        /// Writes straight into the caller's memory. On an overrun the bytes already copied stay in
        /// place, and the interceptor is not called.
        /// </summary>
        internal unsafe void GetBlock(byte* pBlock, uint size, string fieldName)
        {
            byte val;
            byte* dest = pBlock;
            uint remaining = size;

            while (remaining-- > 0)
            {
                val = GetU8();
                *dest++ = val;
            }
            if (interceptor != null)
            {
                interceptor.OnGetBlock(pBlock, size, fieldName);
            }
        }

        /// <summary>
        /// The response header is byte 0, the status, which must be 0; byte 1, the total length,
        /// which must reach minExpectedLength; and byte 2, the echoed opcode. The length includes
        /// the header: a length of 9 allows reads at indices 3 to 8, which is six bytes.
        /// </summary>
        internal unsafe void CheckRsp(uint minExpectedLength)
        {
            try
            {
                if (*m_abRspBuf != 0)
                {
                    throw new FX2IOPManager.BadResponseStatusException();
                }

                byte actualLength = *(m_abRspBuf + 1);
                if (actualLength < minExpectedLength)
                {
                    throw new FX2IOPManager.BadResponseLengthException(minExpectedLength, actualLength);
                }

                if (*(m_abRspBuf + 2) != *m_abCmdBuf)
                {
                    throw new FX2IOPManager.BadResponseOperationException();
                }

                m_uRspLen = actualLength;
                m_uRspOffset = 3;
            }
            catch (Exception e)
            {
                // The interceptor sees every header failure before the exception reaches the
                // caller.
                if (interceptor != null)
                {
                    interceptor.OnCheckRspError(minExpectedLength, e);
                }
                throw e;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// After SendCmd this is 64; after a successful CheckRsp it is the length byte from the
        /// response.
        /// </summary>
        internal uint ResponseLength { get { return m_uRspLen; } }

        #endregion

        /// <summary>
        /// Passing null turns off all interceptor notifications.
        /// </summary>
        public void SetLogInterceptor(IFX2InstrumentOperationInterceptor interceptor)
        {
            this.interceptor = interceptor;
        }
    }
}
