/*
 * Parameter blocks exposed as a raw unsafe byte buffer with a length.
 */
using System;

namespace IxteLor.IDReader
{
    internal interface IParameters
    {
        unsafe byte* Buffer { get; }
        int Length { get; }
        void Clear();
    }
}
