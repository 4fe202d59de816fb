/*
 * Exception type with no message, inner exception or extra data.
 */
using System;

namespace IxteLor.IDReader.IDReaderV3 {
    internal class BadReceiverStateException : Exception {
        public BadReceiverStateException() {}
    }
}
