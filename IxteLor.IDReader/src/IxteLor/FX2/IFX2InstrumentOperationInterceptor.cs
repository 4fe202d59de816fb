/*
 * Callbacks for observing instrument commands: their setup by op code and name or by operation
 * object, the raw command and response buffers around a send, each named field written or read,
 * and a response-length check with its exception.
 */
using System;
namespace IxteLor.FX2
{
    public interface IFX2InstrumentOperationInterceptor
    {
        void OnInitCmd(Byte opCode, String name);

        void OnInitCmd(FX2InstrumentOperation instrumentOperation);

        unsafe void BeforeSendCmd(Byte *cmdBuf, UInt32 cmdLen);

        unsafe void AfterSendCmd(Byte * rspBuf, UInt32 rspLen, Boolean success);

        void OnPutU8(Byte u8Data, String fieldName);
        void OnPutU16(UInt16 u16Data, String fieldName);
        void OnPutU32(UInt32 u32Data, String fieldName);

        /// <summary>
        /// Block data arrives as a raw pointer plus byte count, so implementers need an unsafe
        /// context to read it.
        /// </summary>
        unsafe void OnPutBlock(Byte* pBlock, UInt32 size, String fieldName);
       
        void OnGetU8(Byte u8Data, String fieldName);
        void OnGetU16(UInt16 u16Data, String fieldName);
        void OnGetU32(UInt32 u32Data, String fieldName);

        unsafe void OnGetBlock(Byte* pBlock, UInt32 size, String fieldName);

        void OnCheckRspError(UInt32 minExpectedLength, Exception exception);
    }
}
