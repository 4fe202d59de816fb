/*
 * Callback points for observing an instrument command: its initialization, each field put into it,
 * the raw buffer before sending, the response buffer and success flag after sending, each field
 * read back, and the response length check.
 */
using System;

namespace IxteLor.IDReader
{
    internal interface IFX2InstrumentOperationInterceptor
    {
        void OnInitCmd(byte opCode, string name);

        void OnInitCmd(FX2InstrumentOperation instrumentOperation);

        unsafe void BeforeSendCmd(byte* cmdBuf, uint cmdLen);

        unsafe void AfterSendCmd(byte* rspBuf, uint rspLen, bool success);

        void OnPutU8(byte u8Data, string fieldName);

        void OnPutU16(ushort u16Data, string fieldName);

        void OnPutU32(uint u32Data, string fieldName);

        unsafe void OnPutBlock(byte* pBlock, uint size, string fieldName);

        void OnGetU8(byte u8Data, string fieldName);

        void OnGetU16(ushort u16Data, string fieldName);

        void OnGetU32(uint u32Data, string fieldName);

        unsafe void OnGetBlock(byte* pBlock, uint size, string fieldName);

        void OnCheckRspError(uint minExpectedLength, Exception exception);
    }
}
