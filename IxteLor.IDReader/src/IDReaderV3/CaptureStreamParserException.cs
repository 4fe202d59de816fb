/*
 * Exception type that carries only a message and no inner exception.
 */
using System;

namespace IxteLor.IDReader.IDReaderV3
{
    internal class CaptureStreamParserException : Exception
    {
        public CaptureStreamParserException(string message)
            : base(message)
        {
        }
    }
}
