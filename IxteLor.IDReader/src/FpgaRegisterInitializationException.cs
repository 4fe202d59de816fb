/*
 * Exception type that carries only a message, with no inner exception.
 */
using System;

namespace IxteLor.IDReader {
    internal class FpgaRegisterInitializationException : Exception {
        public FpgaRegisterInitializationException(string message)
            : base(message) {
        }
    }
}
